/*
 * Packs a list of files into cabinet files through the compressor facade. The constructor stores
 * the file list and the size and count limits, and creates the temp folder. MakeCabinets lets the
 * compressor split the files across as many cabinets as those limits need, then numbers the
 * cabinets with consecutive disk ids. MakeSingleCabinet writes every file into one cabinet with a
 * given name. FInfo describes each input file, and CabinetInfo describes each cabinet produced.
 */
using System.Linq;
using VALVINEX.Common.CabCompressor;
using System.Collections.Generic;
using VALVINEX.Common.Logging;
using System.IO;
using System;

namespace BusinessLayer.Utils.CabManager
{
	public class CabinetInfo
	{
		public int DiskId;
		public int CabFileIndex;
		public string CabFilePath;
		public string CabFileName;
		public int LastSequence;
	}

	public class CabManagerViaApi
	{
		readonly List<FInfo> _files;
		readonly string _cabTempFolder;
		string _cabNameTemplate;
		private CompressionAlgorithm _compressionAlgorithm;
		private int _maxCabinetSize;
		private int _maxCabinetFilesCount;

		public CabManagerViaApi(
			List<FInfo> files,
			string cabTempFolder,
			string cabNameTemplate,
			int maxCabinetSize,
			int maxCabinetFilesCount
			)
		{
			// Only the reference is stored, so later changes to the caller's list show up in the
			// next Make call.
			_files = files;
			_cabTempFolder = cabTempFolder;
			_cabNameTemplate = cabNameTemplate;
			// The constructor always sets MSZIP. MakeSingleCabinet takes a compression argument,
			// and the compressor receives that argument instead of this field.
			_compressionAlgorithm = CompressionAlgorithm.mszip;
			_maxCabinetSize = maxCabinetSize;
			_maxCabinetFilesCount = maxCabinetFilesCount;
			// Created here so that the compressor can write its cabinets into the folder.
			if (!Directory.Exists(cabTempFolder))
			{
				Directory.CreateDirectory(cabTempFolder);
			}
		}

		/// <summary>
		/// The name template goes to the compressor, and the explicit name is left empty so the
		/// compressor names each cabinet. Disk ids follow the compressor's order, so startDiskId 3
		/// with three cabinets gives ids 3, 4 and 5. The callback is handed to the facade.
		/// </summary>
		public List<CabinetInfo> MakeCabinets(Action<string> reportCabCompleted, int startDiskId)
		{
			using (new PerformanceLogger("[CabManagerViaApi] MakeCabinets"))
			{
				var compressor = new CabCompressorFasade(reportCabCompleted);
				// Each file is passed on with its key name, the path of its extracted copy, and
				// its sequence number.
				var cabFileInfos = _files.Select(f => new CabFileInfo(f.KeyName, f.ImportedFilePath, f.Sequence)).ToList();
				var cabinetsInternalInfos = compressor.CompressFiles(cabFileInfos, _cabTempFolder, _maxCabinetSize, _cabNameTemplate, string.Empty, _compressionAlgorithm, null, _maxCabinetFilesCount);

				//read cabs info, unit it to one list
				var cabinetsInfos = new List<CabinetInfo>();
				foreach (var cabinetsInternalInfo in cabinetsInternalInfos)
				{
					cabinetsInfos.Add(new CabinetInfo
					{
						CabFileIndex = cabinetsInternalInfo.CabIndex,
						CabFileName = cabinetsInternalInfo.Cab,
						CabFilePath = cabinetsInternalInfo.CabPath,
						LastSequence = cabinetsInternalInfo.Seq,
						DiskId = startDiskId
					});
					startDiskId++;
				}

				return cabinetsInfos;
			}			
		}

		/// <summary>
		/// Passes an empty template with the given name and raises the file-count cap to 65535,
		/// while the size cap still comes from the constructor. The returned info is built from the
		/// name and the temp folder only, so DiskId, CabFileIndex and LastSequence stay 0.
		/// </summary>
		public CabinetInfo MakeSingleCabinet(string cabFileName, CompressionAlgorithm compression)
		{
			using (new PerformanceLogger("[CabManagerViaApi] MakeSingleCabinet"))
			{
				var compressor = new CabCompressorFasade(null);

				var cabFileInfos = _files.Select(f => new CabFileInfo(f.KeyName, f.ImportedFilePath, f.Sequence)).ToList();

				compressor.CompressFiles(cabFileInfos, _cabTempFolder, _maxCabinetSize, string.Empty, cabFileName, compression, null, 65535);
				return new CabinetInfo
				{
					CabFileName = cabFileName,
					CabFilePath = Path.Combine(_cabTempFolder, cabFileName)
				};
			}

		}

	}

	public class FInfo
	{
		public string KeyName { get; set; }
		public long Size { get; set; }
		//Order Sequence
		public int Sequence { get; set; }
		//only if cab specified this is not a null, points to temp extracted file
		public string ImportedFilePath { get; set; }
		//Cab File Name
		public string CabFileName { get; set; }
		//Cab File Index
		public int CabFileIndex { get; set; }
		//Target File Path, full path
		public string TargetFilePath { get; set; }
		//Target File Path, data stream prefixed
		public string FileName { get; set; }
		public string RelativeSourcePath { get; set; }
		public string TreeTargetPath { get; set; }
	}
}
