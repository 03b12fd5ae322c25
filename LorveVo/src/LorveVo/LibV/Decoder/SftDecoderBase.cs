using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Structures;
using App.SftEncoding;

namespace LorveVo.LibV.Decoder
{
	/// <summary>
	/// Base class for decoders of SFT and DSFT files
	/// </summary>
	public partial class SftDecoderBase : IDisposable
	{
		#region Events
		/// <summary>
		/// Base class for all SFT decoding event argument classes
		/// </summary>
		public class SftDecodingEventArgs : System.EventArgs
		{
			#region Field members
			/// <summary>
			/// Represents the percentage of the entire decoding operation that is complete
			/// </summary>
			protected readonly byte _percentage;
			/// <summary>
			/// Represents the phase of the decoding operation that the component decoder is currently processing
			/// </summary>
			protected readonly SftDecodingPhase _phase;
			#endregion

			#region Properties
			/// <summary>
			/// Gets the percentage of the entire decoding operation that is complete
			/// </summary>
			public byte Percentage
			{
				get { return this._percentage; }
			}

			/// <summary>
			/// Gets the phase of the decoding operation that the component decoder is currently processing
			/// </summary>
			public SftDecodingPhase CurrentPhase
			{
				get { return this._phase; }
			}
			#endregion

			#region Constructors
			/// <summary>
			/// Instantiates a new decoding event argument class
			/// </summary>
			/// <param name="percentage">Percentage of the entire decoding operation that is complete</param>
			/// <param name="phase">Phase of the decoding operation that the component decoder is currently processing</param>
			internal SftDecodingEventArgs(byte percentage, SftDecodingPhase phase)
			{
				this._percentage = percentage;
				this._phase = phase;
			}
			#endregion
		}
		#endregion

		#region Data containers
		/// <summary>
		/// Data read from the DSFT header
		/// </summary>
		private sealed class DsftHeaderData
		{
			public uint Version { get; set; }
			public DateTime CreationTime { get; set; }
			public DateTime ModificationTime { get; set; }
		}

		/// <summary>
		/// Data read from the compressed header index section
		/// </summary>
		protected class HeaderCompressedIndexData
		{
			public bool AclsEnforced { get; set; }
			public bool AclsPresent { get; set; }
			public VirtualDirectory DirectoryRoot { get; set; }
		}

		/// <summary>
		/// Data read from the blockmap header section
		/// </summary>
		private sealed class BlockmapHeaderData
		{
			public Guid Identifier { get; set; }
			public uint BlockSize2 { get; set; }
			public byte Flags { get; set; }
			public SftCompressionType CompressionType2 { get; set; }
			public uint BlockCount { get; set; }
		}

		/// <summary>
		/// Data read from the header content section
		/// </summary>
		protected class HeaderContentData
		{
			public string OsdName { get; set; }
			public string OsdTitle { get; set; }
			public string OsdAuthor { get; set; }
			public IList<HistoryEntry> HistoryEntries { get; set; }
			public Guid PackageVersionId { get; set; }
		}

		/// <summary>
		/// Data read from the header properties section
		/// </summary>
		protected class HeaderPropertiesData
		{
			public uint BitRate { get; set; }
			public uint StreamId { get; set; }
			public SftCompressionType CompressionType { get; set; }
			public uint BlockSize { get; set; }
		}

		/// <summary>
		/// Data read from the SMFF footer section
		/// </summary>
		protected class HeaderSmffData
		{
			public uint PackageVersion { get; set; }
			public DateTime PackageCreationTime { get; set; }
			public DateTime PackageModificationTime { get; set; }
		}

		/// <summary>
		/// Data read from the header index section
		/// </summary>
		protected class HeaderIndexData
		{
			public Guid PackageId { get; set; }
			public uint DirectoryMapVersion { get; set; }
			public uint SecurityDescriptorsLength { get; set; }
			public uint DirectoryMapLength { get; set; }
			public uint FiledataLength { get; set; }
			public ulong FeatureBlock1Length { get; set; }
			public uint BlockmapLength { get; set; }
			public uint FeatureBlock1Offset { get; set; }
			public uint BlockmapOffset { get; set; }
			public DateTime DirectoryMapCreationTime { get; set; }
			public DateTime DirectoryMapModificationTime { get; set; }
		}

		/// <summary>
		/// State passed to the directory map parsing proxy
		/// </summary>
		protected class ParseDirectoryMapProxyData
		{
			public SftPackage Package { get; set; }
			public byte[] MapData { get; set; }
			public SortedList<Guid, VirtualDirectoryEntry> DirectoryMapTable { get; set; }
			public SortedList<uint, VirtualDirectoryEntry> DirectoryMapBmapTable { get; set; }
			public int ThreadIndex { get; set; }
		}

		/// <summary>
		/// State passed to the decompression thread proxy
		/// </summary>
		protected class DecompressDataThreadProxyStateObject
		{
			public byte[] CompressedData;
			public SftCompressionType CompressionType;
			public int ResultIndex;
		}
		#endregion

		#region Library fields
		/// <summary>
		/// Multicast delegate to all attached PackageLoadProgress event handlers
		/// </summary>
		private EventHandler<SftDecodingEventArgs> _progressHandler;
		/// <summary>
		/// Multicast delegate to all attached PackageLoadStart event handlers
		/// </summary>
		private EventHandler _startHandler;
		/// <summary>
		/// Multicast delegate to all attached PackageLoadEnd event handlers
		/// </summary>
		private EventHandler _endHandler;
		/// <summary>
		/// Time in milliseconds the decoder took to load the file footer
		/// </summary>
		private int _parseHeaderTimeMs;
		/// <summary>
		/// Time in milliseconds the decoder took to parse the header sections, including the blockmap
		/// </summary>
		private int _parseBlockmapTimeMs;
		/// <summary>
		/// Time in milliseconds the decoder took to scan data blocks
		/// </summary>
		private int _scanBlocksTimeMs;
		/// <summary>
		/// Time in milliseconds the decoder took in the end phase of the decoding process
		/// </summary>
		private int _endPhaseTimeMs;
		/// <summary>
		/// Stream holding the SFT data being decoded
		/// </summary>
		private LockedStream _decodeSource;
		/// <summary>
		/// Directory into which the decoded file structure is extracted
		/// </summary>
		protected string _decodeDirectory;

		/// <summary>
		/// Array of worker threads used to process data
		/// </summary>
		protected readonly Thread[] _workerThreads;
		/// <summary>
		/// Array of worker thread-results
		/// </summary>
		protected readonly Object[] _threadResults;

		/// <summary>
		/// Stores whether the decoder instance has been disposed
		/// </summary>
		private bool _disposed;

		/// <summary>
		/// Indicated whether the SFT decoding instance has been intitialized to process SFT data
		/// </summary>
		protected bool _initialized;

		/// <summary>
		/// Shared dummy handler for the start event
		/// </summary>
		private static EventHandler _appStartHandler;
		/// <summary>
		/// Shared dummy handler for the end event
		/// </summary>
		private static EventHandler _appEndHandler;
		/// <summary>
		/// Shared dummy handler for the progress event
		/// </summary>
		private static EventHandler<SftDecodingEventArgs> _appProgressHandler;
		#endregion

		#region Constructors/Deconstructor
		/// <summary>
		/// Specialized, protected constructor
		/// </summary>
		protected SftDecoderBase()
		{
			int threadCount = Environment.ProcessorCount;
			if (threadCount == 1)
				threadCount++;

			//Initialize thread-related arrays
			this._workerThreads = new Thread[threadCount];
			this._threadResults = new Object[threadCount];
			ParameterizedThreadStart workerThreadProxy = new ParameterizedThreadStart(SftDecoderBase.DummyWorkerThread);
			for (int i = 0; i < this._workerThreads.Length; i++)
				this._workerThreads[i] = new Thread(workerThreadProxy);

			if (null == _appStartHandler)
				_appStartHandler = new EventHandler(SftDecoderBase.DummyStartHandler);
			this.PackageLoadStart += _appStartHandler;

			if (null == _appEndHandler)
				_appEndHandler = new EventHandler(SftDecoderBase.DummyEndHandler);
			this.PackageLoadEnd += _appEndHandler;

			if (null == _appProgressHandler)
				_appProgressHandler = new EventHandler<SftDecodingEventArgs>(SftDecoderBase.DummyProgressHandler);
			this.PackageLoadProgress += _appProgressHandler;
		}
		#endregion

		#region Custom events
		/// <summary>
		/// Event that fires as the SFT file is being decoded (informational event)
		/// </summary>
		public event EventHandler<SftDecodingEventArgs> PackageLoadProgress
		{
			add
			{
				EventHandler<SftDecodingEventArgs> prev, current;
				do
				{
					prev = this._progressHandler;
					current = (EventHandler<SftDecodingEventArgs>)MulticastDelegate.Combine(prev, value);
				}
				while (prev != Interlocked.CompareExchange(ref this._progressHandler, current, prev));
			}
			remove
			{
				EventHandler<SftDecodingEventArgs> prev, current;
				do
				{
					prev = this._progressHandler;
					current = (EventHandler<SftDecodingEventArgs>)MulticastDelegate.Remove(prev, value);
				}
				while (prev != Interlocked.CompareExchange(ref this._progressHandler, current, prev));
			}
		}

		/// <summary>
		/// Event that fires when the SFT decoding instance starts processing an SFT file (informational event)
		/// </summary>
		public event EventHandler PackageLoadStart
		{
			add
			{
				EventHandler prev, current;
				do
				{
					prev = this._startHandler;
					current = (EventHandler)MulticastDelegate.Combine(prev, value);
				}
				while (prev != Interlocked.CompareExchange(ref this._startHandler, current, prev));
			}
			remove
			{
				EventHandler prev, current;
				do
				{
					prev = this._startHandler;
					current = (EventHandler)MulticastDelegate.Remove(prev, value);
				}
				while (prev != Interlocked.CompareExchange(ref this._startHandler, current, prev));
			}
		}

		/// <summary>
		/// Event that fires when the SFT decoding instance finished processing an SFT file (informational event)
		/// </summary>
		public event EventHandler PackageLoadEnd
		{
			add
			{
				EventHandler prev, current;
				do
				{
					prev = this._endHandler;
					current = (EventHandler)MulticastDelegate.Combine(prev, value);
				}
				while (prev != Interlocked.CompareExchange(ref this._endHandler, current, prev));
			}
			remove
			{
				EventHandler prev, current;
				do
				{
					prev = this._endHandler;
					current = (EventHandler)MulticastDelegate.Remove(prev, value);
				}
				while (prev != Interlocked.CompareExchange(ref this._endHandler, current, prev));
			}
		}
		#endregion

		#region Decoding methods
		/// <summary>
		/// Parses the history entries contained in the given data
		/// </summary>
		/// <param name="package">Parent package of said history entries</param>
		/// <param name="entriesData">Data from which to read the entries</param>
		/// <param name="historyEntries">List receiving the parsed history entries</param>
		/// <returns>Successfully read history entries</returns>
		/// <remarks>This should not be relied upon externally; contents subject to change at any time</remarks>
		protected bool ParseHistoryEntries(SftPackage package, byte[] entriesData, List<HistoryEntry> historyEntries)
		{
			//Keep track of the current history entry and its data length
			int currentIndex = 0;
			int currentLength = 0;
			uint version = 1;

			//Parse entire set of entries
			while (currentIndex < entriesData.Length && entriesData.Length > 0)
			{
				//Read the single entry
				HistoryEntry entry = HistoryEntry.Parse(entriesData, currentIndex, package.FileformatVersion, out currentLength);
				if (null == entry)
				{
					//Skip entries that cannot be read
					currentIndex += currentLength;
					continue;
				}

				//Adjust the history entry version and add it to the list
				entry.Version = version;
				historyEntries.Add(entry);

				//Move on to the next history entry
				currentIndex += currentLength;
				version++;
			}

			//If there are no history entries, this is SFT version 4.6
			if (0 == historyEntries.Count)
				package.FileformatVersion = SftFileformatVersion.Version46;

			//Bump up the version numbers when the package version is ahead of the history entries
			if (version - 1 < package.Properties.Version)
			{
				int entryCorrectionOffset = (int)package.Properties.Version - ((int)version - 1);

				//For all history entries, bump up the version number by the correct amount
				foreach (HistoryEntry entry in historyEntries)
				{
					int newEntryVersion = (int)entry.Version + entryCorrectionOffset;
					if (newEntryVersion > 0)
						entry.Version = (uint)newEntryVersion;
				}
			}

			return true;
		}

		/// <summary>
		/// Marry the history entries contained in the SFT file to the package versions used for
		/// each step of virtual environment construction
		/// </summary>
		/// <param name="packageVersionIds">package version ids the decoder obtained from package table</param>
		/// <param name="historyEntries">The history entries to blend with the packageVersionIds</param>
		protected bool CombineHistoryEntries(IList<Guid> packageVersionIds, IList<HistoryEntry> historyEntries)
		{
			for ( int i = 0 ; i < historyEntries.Count; i++ )
			{
				// Initialize to empty so it shows up as empty in UI
				historyEntries[i].VersionId = Guid.Empty;

				// Set version id if available
				if ( packageVersionIds.Count >= ( i + 1 ) )
				{
					historyEntries[i].VersionId = packageVersionIds[i];
				}
			}

			return true;
		}

		/// <summary>
		/// Sets the blockmap information for the given directory map entry to which the
		/// entry data is being fed
		/// </summary>
		/// <param name="mapData">Map data entry from the map, where the blockmap entry lies</param>
		/// <param name="offset">Offset, where the mao data entry begins in map data array</param>
		/// <param name="table">Directory map entries by their blockmap index</param>
		/// <param name="blockCount">Total number of blocks listed in the blockmap</param>
		/// <returns>Successfully fed bitmap data into directory map entries</returns>
		/// <remarks>This should not be relied upon externally; contents subject to change at any time</remarks>
		private bool PopulateDirectoryEntryBlocks(byte[] mapData, uint offset, SortedList<uint, VirtualDirectoryEntry> table, out uint blockCount)
		{
			//Keep track of current offset in data block
			uint localOffset = 0;
			blockCount = 0;

			//A multiple of the blocks must be found in the blockmap or else there
			//is a problem with the SFT data itself
			while (localOffset < mapData.Length)
			{     
				//Each blockmap entry starts with a file id (4) and a number of blocks (4)
				if ((ulong)mapData.Length - localOffset < 8UL)
					throw new SftParsingException("Blockmap entry exceeds blockmap data", null);

				uint mapIdIndex = BitConverter.ToUInt32(mapData, (int)localOffset);
				uint mapNumEntries = BitConverter.ToUInt32(mapData, (int)localOffset + 4);

				//The listed block offsets must fit into the remaining blockmap data
				if ((ulong)mapNumEntries > ((ulong)mapData.Length - localOffset - 8UL) / 4UL)
					throw new SftParsingException("Blockmap entry exceeds blockmap data", null);

				//Full blockmap length = directory map index/virtual file id (4) + number of blocks (4) + map index/offset (4) x (number of blocks)
				uint mapLength = (uint)8 + (mapNumEntries * 4);

				//Keep track of total number of blocks
				blockCount += mapNumEntries;

				//Check to see whether there is non-existent files  in blockmap
				if (!(table.ContainsKey(mapIdIndex)))
					throw new SftParsingException("Blocks found in blockmap belonging to non-existent file", null);

				//Check to see whether this entry is a directory
				if (table[mapIdIndex] is VirtualDirectory)
					throw new SftParsingException("Data blocks cannot be assigned to directories", null);

				//Assign individual file blockmap info to file
				VirtualFile fileEntry = (VirtualFile)table[mapIdIndex];
				fileEntry.Blocks = new List<VirtualFileBlock> ( (int)mapNumEntries );
				for ( uint j = 0 ; j < mapNumEntries ; j++ )
				{
					//Assign blockmap info
					VirtualFileBlock curBlock = new VirtualFileBlock();
					curBlock.SftOffset = BitConverter.ToUInt32(mapData, (int)localOffset + 8 + (int)(j * 4));
					fileEntry.Blocks.Add(curBlock);
				}

				//Flag the file entry
				fileEntry.BlocksStale = true;

				//Move on to next blockmap information entry (if any)
				localOffset += mapLength;
			}

			return true;
		}

		/// <summary>
		/// Decompresses the provided data according to the given compression algorithm
		/// </summary>
		/// <param name="compressedData">Data to be decompressed</param>
		/// <param name="uncompressedData">Reference to variable to store decompressed data</param>
		/// <param name="algorithm">Compression agorithm</param>
		/// <returns>"true" if data has been successfully decompressed</returns>
		private bool Decompress(byte[] compressedData, out byte[] uncompressedData, SftCompressionType algorithm)
		{
			return CompressionCodec.Inflate(compressedData, out uncompressedData, (CompressionCodec.SftCompressionType)algorithm);
		}

		/// <summary>
		/// Proxy method used to parse directory map data
		/// </summary>
		/// <param name="state">State object containing the map data and the tables tracking the decoded directory entries</param>
		protected void ParseDirectoryMap(object state)
		{
			ParseDirectoryMapProxyData stateData = (ParseDirectoryMapProxyData)state;
			byte[] mapData = stateData.MapData;
			SortedList<Guid, VirtualDirectoryEntry> decodedDirectoryTable = stateData.DirectoryMapTable;
			SortedList<uint, VirtualDirectoryEntry> decodedDirectoryBmapTable = stateData.DirectoryMapBmapTable;
			uint mapOffset = 0;

			//Parse entire map
			while ((ulong)mapOffset < (ulong)mapData.Length)
			{     
				//Read a single directory map entry from the directory map (including file ID and length)
				uint mapEntryLength = VirtualDirectoryEntry.ComputeEntryLength(mapData, (int)mapOffset);
				VirtualDirectoryEntry entry = VirtualDirectoryEntry.Parse(mapData, (int)mapOffset);

				//Assign the parent package and track the entry
				entry.ParentPackage = stateData.Package;
				decodedDirectoryTable.Add(entry.Id, entry);

				//Track bitmap entries for directories that are loaded
				//	However, do not add directories to the BMAP index table since the
				//	directories will not have any data blocks we can use
				if ((entry is VirtualFile))
				{
					//Track file
					decodedDirectoryBmapTable.Add(entry._bmapIndexId, entry);
				}

				//Move on to the next directory map entry (if any)
				mapOffset += mapEntryLength;
			}
		}
		#endregion

		#region Proxy methods for threading
		/// <summary>
		/// Proxy method to assist in thread delegate execution
		/// </summary>
		/// <param name="state">State object containing one-time-use arguments, the input data, and the return buffer</param>
		protected void DecompressDataThreadProxy(object state)
		{
			//Decompress provided data
			DecompressDataThreadProxyStateObject stateObject = (DecompressDataThreadProxyStateObject)state;
			byte[] uncompressedData = null;
			this.Decompress(stateObject.CompressedData, out uncompressedData, stateObject.CompressionType);

			//Store decompressed data in thread results array
			_threadResults[stateObject.ResultIndex] = uncompressedData;
		}
		#endregion

		#region Abstract members
		/// <summary>
		/// Decodes the data currently loaded into the decoder, populating a newly created SFT package object
		/// </summary>
		/// <param name="decodingOptions">Options specifying how the SFT should be decoded</param>
		/// <returns>Newly created SFT package object containing the decoded data</returns>
		protected SftPackage Decode(SftDecodingOptions decodingOptions)
		{
			//Ensure that the decoder has been properly initialized with SFT data
			if (!this._initialized)
				throw new InvalidOperationException("SFT decoder engine has not been intialized properly");

			//Validate licecse
			if ( !LicenseChecker.IsValid() )
			{
				throw new InvalidLicenseException ( "Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance." );
			}

			//Notify application that the decode process has started
			this._startHandler(this, new EventArgs());

			//Create the SFT package object
			SftPackage package = new SftPackage(_decodeSource);
			package.Properties = new SftPackageProperties();
			SftPackage outPackage = null;
			package.Filesystem = new SftPackageFilesystem();
			package.Security = new SftPackageSecurity();
			outPackage = package;

			//Validate the length and signature of the data
			if (!this.ValidateFileType(outPackage))
				throw new InvalidFileformatException("Signature does not match SFT or DSFT file", null);

			//Create objects holding the header sections and individual header section types
			SortedList<SftSectionTypeIdentifier, byte[]> headerSectionMap = new SortedList<SftSectionTypeIdentifier, byte[]>();
			SortedList<SftSectionTypeIdentifier, SftSectionHeader> headerSectionIdMap = new SortedList<SftSectionTypeIdentifier, SftSectionHeader>();

			//Retrieve and load the SFT file footer section (first part of all processing!)
			this._progressHandler(this, new SftDecodingEventArgs(0, SftDecodingPhase.HeaderScanAndParse));
			DateTime time1 = DateTime.Now;
			this.LoadFileFooter(headerSectionMap, headerSectionIdMap);
			DateTime time2 = DateTime.Now;
			this._parseHeaderTimeMs = Convert.ToInt32((time2 - time1).TotalMilliseconds);

			//Retrieve file properties and data from the footer, which are necessary to read the header sections from the file
			this._progressHandler(this, new SftDecodingEventArgs(50, SftDecodingPhase.HeaderScanAndParse));
			this.ProcessFooter(package, headerSectionIdMap);

			//Parse header index after getting package properties (and other header indices) from specific area in SFT file
			DateTime preHeaderParseTime = DateTime.Now;
			IList<VirtualDirectoryEntry> flattenedVirtualFileMap = null;
			this.ParseHeader(package, headerSectionMap, headerSectionIdMap, out flattenedVirtualFileMap);
			DateTime postHeaderParseTime = DateTime.Now;
			this._parseBlockmapTimeMs = Convert.ToInt32((postHeaderParseTime - preHeaderParseTime).TotalMilliseconds);
			this._progressHandler(this, new SftDecodingEventArgs(100, SftDecodingPhase.HeaderScanAndParse));

			//Assign decompressed size of package
			package.Filesystem.PackageCompressedDataSize = Convert.ToUInt32(this._decodeSource.Stream.Length - (package.Properties.BlockCount * 45u) - package.Properties.ExtraSize);

			//Scan data blocks to extract data and fill in "missing" read-only data entries if requested
			DateTime preDataBlockScanTime = DateTime.Now;

			//When skipping a data block scan, no progress or phase information is sent! This inconsistency is so that in the
			//	server runtime, the extension can confirm whether a data block scan is being done by observing for progress and phase
			//	events.
			if ((decodingOptions & SftDecodingOptions.SKIP_BLOCKSCAN) != SftDecodingOptions.SKIP_BLOCKSCAN)
			{
				this._progressHandler(this, new SftDecodingEventArgs(0, SftDecodingPhase.DataBlockScan));
				this.ScanDataBlocks(flattenedVirtualFileMap, package.Properties.ExtraSize);
				this._progressHandler(this, new SftDecodingEventArgs(100, SftDecodingPhase.DataBlockScan));
			}
			DateTime postDataBlockScanTime = DateTime.Now;
			this._scanBlocksTimeMs = Convert.ToInt32((postDataBlockScanTime - preDataBlockScanTime).TotalMilliseconds);

			//Prepare the decoder for the virtual environment configuration
			DateTime preVirtualEnvScanTime = DateTime.Now;
			CpFileDecoder veDecoder = new CpFileDecoder();
			veDecoder.ProgressChanged += new EventHandler<CpFileDecoder.DecodingProgressEventArgs>(this.OnDecoderProgress);

			//Locate VE configuration file and VFS directory by their known file paths
			VirtualDirectoryEntry vcfgFile = null;
			VirtualDirectoryEntry vfsDir = null;
			try
			{
				vcfgFile = package.Filesystem.DirectoryRoot["osguard.cp"];
				vfsDir = package.Filesystem.DirectoryRoot["VFS"];
			}
			catch (Exception e)
			{
				throw new SftParsingException("SFT file does not contain proper internal directory", e);
			}

			//License check
			if ( !LicenseChecker.IsValid() )
			{
				throw new InvalidLicenseException ( "Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance." );
			}

			//Only process the VE configuration when it is present as a file
			if ( vcfgFile != null && vcfgFile is VirtualFile )
			{
				//Get VE configuration file data
				byte[] veConfigurationData = null;

				this._progressHandler(this, new SftDecodingEventArgs(0, SftDecodingPhase.VirtualEnvironmentRead));
				try
				{
					veConfigurationData = ((VirtualFile)vcfgFile).GetBytes();
				}
				catch (Exception e)
				{
					//Allow VE exceptions to pass through if user wanted to
					//	Otherwise, process the exception by throwing it as
					//	encompassing SFT-related exception
					if ((decodingOptions & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS)
						throw new SftParsingException("Error while getting virtual environment configuration", e);
				}
				this._progressHandler(this, new SftDecodingEventArgs(100, SftDecodingPhase.VirtualEnvironmentRead));

				//Unless the VE could not be read, scan it
				if (null != veConfigurationData)
				{
					//Read all contents from VE configuration file
					MemoryStream veStream = new MemoryStream(veConfigurationData);
					veDecoder.Initialize(veStream, vfsDir.guardPath, package.Filesystem.DirectoryRoot);
					this._progressHandler(this, new SftDecodingEventArgs(100, SftDecodingPhase.VirtualEnvironmentScan));
					try
					{
						try
						{
							//Decode VE file
							VirtualEnvironmentConfiguration ve = veDecoder.DecodeEnvironment(decodingOptions);

							if (veDecoder.HasErrors | veDecoder.HasFilesystemWarnings | veDecoder.HasRegistryWarnings)
								ve.HasDecodingErrors = true;

							//Assign finalized virtual environment object to package instance
							package.VirtualEnvironment = ve;
							package.VirtualEnvironment.FileformatVersion = package.FileformatVersion;
						}
						catch (Exception e)
						{
							//Allow VE exceptions to pass through if user wanted to (and undo the logic)
							//	Otherwise, process the exception by throwing it as encompassing SFT-related
							//	exception
							if ((decodingOptions & SftDecodingOptions.IGNORE_VE_ERRORS) != SftDecodingOptions.IGNORE_VE_ERRORS)
								throw new SftParsingException("Error while processing virtual environment configuration", e);
						}
					}
					finally
					{
						//Enforce closing (and disposing of all resources) associated with the VE stream
						veStream.Close();
						veStream = null;			//Discourage double-close/dispose - our dispose pattern requires it
					}
				}

				//Release the VE decoder stream
				veDecoder.CloseStream();
			}

			//Get the length of time required to process the virtual environment
			DateTime postVirtualEnvScanTime = DateTime.Now;
			this._endPhaseTimeMs = Convert.ToInt32((postVirtualEnvScanTime - preVirtualEnvScanTime).TotalMilliseconds);

			//Requested to decode directory structure and file objects, which are unsafe to store in memory when
			//running the extension processor
			if ((decodingOptions & SftDecodingOptions.DECODE_FILESTRUCTURE) == SftDecodingOptions.DECODE_FILESTRUCTURE)
			{
				//Check to see whether ACLs should be set, which can take a long time (typically not available on VMs)
				this._progressHandler(this, new SftDecodingEventArgs(0, SftDecodingPhase.FilesystemDecoding));
				bool skipAclSetting = (decodingOptions & SftDecodingOptions.SKIP_UNSETTABLE_ACLS) == SftDecodingOptions.SKIP_UNSETTABLE_ACLS;
				this.ExtractDirectoryStructure(package, this._decodeDirectory, skipAclSetting);
				this._progressHandler(this, new SftDecodingEventArgs(100, SftDecodingPhase.FilesystemDecoding));
			}

			//Output information output once everything is done
			this._endHandler(this, new EventArgs());

			//Return package for later use
			return package;
		}

		/// <summary>
		/// Optimal in-between-step routine used to forward events from 
		/// helper objects to the higher scope decoder
		/// </summary>
		/// <param name="sender">Object that generated the notification container</param>
		/// <param name="args">Notification container</param>
		private void OnDecoderProgress(Object sender, CpFileDecoder.DecodingProgressEventArgs args) { 
			this._progressHandler(this, args);
		}

		/// <summary>
		/// Parses the header sections of the file and refines the attributes of the SFT package object
		/// </summary>
		/// <param name="package">Instance of the SFT package to be populated</param>
		/// <param name="rawSectionData">Raw, unparsed header section data by section type</param>
		/// <param name="sectionIds">Section identifiers by section type</param>
		/// <param name="flattenedVirtualFileMap">Directory map entries holding data blocks, by blockmap index</param>
		/// <remarks>This should not be relied upon externally; contents subject to change at any time</remarks>
		private bool ParseHeader(SftPackage package, IDictionary<SftSectionTypeIdentifier, byte[]> rawSectionData, SortedList<SftSectionTypeIdentifier, SftSectionHeader> sectionIds, out IList<VirtualDirectoryEntry> flattenedVirtualFileMap)
		{
			//Parse the DSFT header when present
			if (rawSectionData.ContainsKey(SftSectionTypeIdentifier.Dsft))
			{
				this.ParseDsftHeader(rawSectionData[SftSectionTypeIdentifier.Dsft]);
			}

			//Retrieve Smff section
			HeaderSmffData smffData = this.ProcessHeaderSmff(rawSectionData[SftSectionTypeIdentifier.Smff]);
			package.Properties.Version = smffData.PackageVersion;
			package.Properties.CreationTimeUtc = smffData.PackageCreationTime;
			package.Properties.ModicationTimeUtc = smffData.PackageModificationTime;

			//Retrieve information from the SFT header properties section
			HeaderPropertiesData propData = this.ProcessHeaderProperties(rawSectionData[SftSectionTypeIdentifier.Prop]);
			package.Properties.BitRate = propData.BitRate;
			package.Properties.StreamId = propData.StreamId;
			package.Properties.Compression = propData.CompressionType;
			package.Properties.BlockSize = propData.BlockSize;

			//Retrieve information from the SFT header index section
			HeaderIndexData indx = this.ProcessHeaderIndex(rawSectionData[SftSectionTypeIdentifier.Indx]);
			package.Filesystem.PackageDataSize = indx.FiledataLength;
			package.Filesystem.LaunchDataSize = indx.FeatureBlock1Length;
			package.Properties.PackageId = indx.PackageId;
			package.Filesystem.Version = indx.DirectoryMapVersion;
			package.Properties.ExtraSize = indx.FeatureBlock1Offset;
			package.Properties.ExtraCount = indx.BlockmapOffset;
			package.Filesystem.CreationTimeUtc = indx.DirectoryMapCreationTime;
			package.Filesystem.ModicationTimeUtc = indx.DirectoryMapModificationTime;

			//Retrieve information from the file footer directory map section
			SortedList<uint, VirtualDirectoryEntry> directoryMapBmapIndexTable = null;
			HeaderCompressedIndexData cidxData = this.ParseHeaderCompressedIndex(package, rawSectionData[SftSectionTypeIdentifier.Cidx], out directoryMapBmapIndexTable);
			package.Security.IsAclsPresent = cidxData.AclsPresent;
			package.Security.IsAclsEnforced = cidxData.AclsEnforced;
			package.Filesystem.DirectoryRoot = cidxData.DirectoryRoot;
			package.Filesystem.DirectorySize = (uint)(rawSectionData[SftSectionTypeIdentifier.Cidx].Length);

			//Retrieve information from the SFT file footer bitmap section
			BlockmapHeaderData bmapData = this.ParseHeaderBmap(rawSectionData[SftSectionTypeIdentifier.Bmap], package.Properties.ExtraSize, directoryMapBmapIndexTable);
			package.Properties.ContentId = bmapData.Identifier;
			package.Properties.HeaderSize = bmapData.BlockSize2;
			package.Properties.Flags = bmapData.Flags;
			package.Properties.StreamCompression = bmapData.CompressionType2;
			package.Properties.BlockCount = bmapData.BlockCount;

			//Processing content when it exists is straightforward
			if (rawSectionData.ContainsKey(SftSectionTypeIdentifier.Cont))
			{
				HeaderContentData contData = this.ProcessHeaderContent(package, rawSectionData[SftSectionTypeIdentifier.Cont]);
				package.Properties.VersionId = contData.PackageVersionId;

				//Track SFT version history entries
				package.VersionHistory = contData.HistoryEntries;

				if ( contData.HistoryEntries.Count > 0 )
				{
					//Determine the SFT build version (which is stored in the last history entry)
					SequencerVersion lastEntrySequencer = contData.HistoryEntries[contData.HistoryEntries.Count - 1].Sequencer;

					//Sequencer versions 4.6 and later produce the 4.6 file format
					if ( lastEntrySequencer.Major == 4 && lastEntrySequencer.Minor >= 6 )
					{
						//The file format is 4.6
						package.FileformatVersion = SftFileformatVersion.Version46;
					}
				}
			}

			//License check
			if ( !LicenseChecker.IsDecodingAllowed() )
			{
				throw new InvalidLicenseException ( "Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance." );
			}

			flattenedVirtualFileMap = directoryMapBmapIndexTable.Values;

			//We have successfully parsed the header
			return true;
		}

		/// <summary>
		/// Checks the signature of the SFT data and records the file format type in the package
		/// </summary>
		/// <param name="package">Package whose file format type is set</param>
		/// <returns>"true" if the signature matches an SFT or DSFT file</returns>
		private bool ValidateFileType(SftPackage package)
		{
			this._decodeSource.Stream.Seek(0L, SeekOrigin.Begin);
			byte[] signature = new byte[4];
			try
			{
				if (this._decodeSource.Stream.Read(signature, 0, 4) < 4)
					throw new SftReadException("Could not read file signature", null);
			}
			catch (Exception e)
			{
				throw new SftReadException("Could not read file signature", e);
			}

			//Determine the file format from the signature
			SftSectionTypeIdentifier sectionType = SftSectionDetector.DetectSectionType(signature);
			if (sectionType == SftSectionTypeIdentifier.Smff)
				package.FileformatType = SftFileformatType.SftFile;
			if (sectionType == SftSectionTypeIdentifier.Dsft)
				package.FileformatType = SftFileformatType.DsftFile;

			//License check
			if ( !LicenseChecker.IsFormatAllowed() )
			{
				throw new InvalidLicenseException ( "Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance." );
			}

			return package.FileformatType != default(SftFileformatType);
		}

		/// <summary>
		/// Parses the header contents of the file (version-specific)
		/// </summary>
		/// <param name="sftInstance">Target SFT package that should be populated</param>
		/// <param name="sectionData">Contents of a decompressed header section of the SFT file (format differs per version)</param>
		/// <returns>Header index data</returns>
		/// <remarks>
		/// Subclasses can override this method to handle specially decompressed data (which may not be fed in using Flate
		/// in future format implementations)
		/// </remarks>
		protected virtual HeaderCompressedIndexData ParseHeaderCompressedIndex(SftPackage sftInstance, byte[] sectionData, out SortedList<uint, VirtualDirectoryEntry> directoryMapBmapTable)
		{
			//Subclasses need to supply the implementation
			throw new NotImplementedException("Decoding library missing!");
		}

		/// <summary>
		/// Parses the header bitmap section of the SFT file
		/// </summary>
		/// <param name="sectionData">Contents of a decompressed header section of the SFT file</param>
		/// <param name="blockmapOffset">Offset of the blockmap</param>
		/// <param name="directoryMapBmapTable">Directory map entries by their blockmap index</param>
		/// <returns>Bitmap header data</returns>
		/// <remarks>This should not be relied upon externally; contents subject to change at any time</remarks>
		private BlockmapHeaderData ParseHeaderBmap(byte[] sectionData, uint blockmapOffset, SortedList<uint, VirtualDirectoryEntry> directoryMapBmapTable)
		{
			//Try to process the provided file data
			try
			{
				//Retrieve header fields
				byte[] bmapGuid = new byte[16];
				Buffer.BlockCopy(sectionData, 9, bmapGuid, 0, bmapGuid.Length);
				BlockmapHeaderData bmapData = new BlockmapHeaderData();
				bmapData.Identifier = new Guid(bmapGuid);
				bmapData.BlockSize2 = BitConverter.ToUInt32(sectionData, 25);
				bmapData.Flags = sectionData[29];
				bmapData.CompressionType2 = (SftCompressionType)sectionData[30];

				byte[] decompressedData = null;
				uint blockmapFullLength = 0;

				//Blockmaps may be compressed using a different algorithm
				if (SftCompressionType.None != bmapData.CompressionType2)
				{
					//Bitmap has a different, dedicated length field between the algorithm flag and the compressed data
					//	so we need to make a new array with the specified data length value, and copy that data there
					blockmapFullLength = BitConverter.ToUInt32(sectionData, 35);
					byte[] compressedData = new byte[blockmapFullLength];
					Buffer.BlockCopy(sectionData, 39, compressedData, 0, compressedData.Length);

					//Decompress the blockmap
					if (!this.Decompress(compressedData, out decompressedData, bmapData.CompressionType2))
						throw new SftParsingException("Unexpected error while uncompressing blockmap", null);
				}
				else
				{
					//Bitmap has no other length, so the data follows the length field directly
					blockmapFullLength = BitConverter.ToUInt32(sectionData, 31);
					decompressedData = new byte[blockmapFullLength];
					Buffer.BlockCopy(sectionData, 35, decompressedData, 0, decompressedData.Length);
				}

				//Queue all decompressed blocks received
				uint totalBlockCount = 0;
				if (!this.PopulateDirectoryEntryBlocks(decompressedData, blockmapOffset, directoryMapBmapTable, out totalBlockCount))
					throw new SftParsingException("Unexpected error while parsing blockmap", null);

				//Set the total number of blocks
				bmapData.BlockCount = totalBlockCount;

				//Return bitmap information
				return bmapData;
			}
			catch (Exception bmapParsingException)
			{
				throw new SftParsingException("Cannot parse Blockmap header", bmapParsingException);
			}
		}

		/// <summary>
		/// Parses the header content section of the SFT file (version-specific)
		/// </summary>
		/// <param name="package">Target SFT package that should be populated</param>
		/// <param name="sectionData">Contents of a decompressed header section of the SFT file (format differs per version)</param>
		/// <returns>Header content data</returns>
		/// <remarks>
		/// Subclasses can override this method to handle specially decompressed data (which may not be fed in using Flate
		/// in future format implementations)
		/// </remarks>
		protected virtual HeaderContentData ProcessHeaderContent(SftPackage package, byte[] sectionData)
		{
			//Subclasses need to supply the implementation
			throw new NotImplementedException("Decoding library missing!");
		}

		/// <summary>
		/// Parses the DSFT header
		/// </summary>
		/// <param name="sectionData">Contents of the DSFT header</param>
		/// <returns>DSFT header data</returns>
		private DsftHeaderData ParseDsftHeader(byte[] sectionData)
		{
			try
			{
				DsftHeaderData headerData = new DsftHeaderData();
				return headerData;
			}
			catch (Exception e)
			{
				throw new SftParsingException("Cannot parse DSFT header", e);
			}
		}

		/// <summary>
		/// Processes the header's property section of the XSFT file (version-specific)
		/// </summary>
		/// <param name="sectionData">Contents of a decompressed header section of the SFT file (format differs per version)</param>
		/// <returns>Header properties data</returns>
		/// <remarks>
		/// Subclasses can override this method to handle specially decompressed data (which may not be fed in using Flate
		/// in future format implementations)
		/// </remarks>
		protected virtual HeaderPropertiesData ProcessHeaderProperties(byte[] sectionData)
		{
			//Subclasses need to supply the implementation
			throw new NotImplementedException("Decoding library missing!");
		}

		/// <summary>
		/// Parses the header's SMFF footer section of the XSFT file (version-specific)
		/// </summary>
		/// <param name="sectionData">Contents of a decompressed header section of the SFT file (format differs per version)</param>
		/// <returns>Footer SMFF data</returns>
		/// <remarks>
		/// Subclasses can override this method to handle specially decompressed data (which may not be fed in using Flate
		/// in future format implementations)
		/// </remarks>
		protected virtual HeaderSmffData ProcessHeaderSmff(byte[] sectionData)
		{
			//Subclasses need to supply the implementation
			throw new NotImplementedException("Decoding library missing!");
		}

		/// <summary>
		/// Parses the header index of the XSFT file (version-specific)
		/// </summary>
		/// <param name="sectionData">Contents of a decompressed header section of the SFT file (format differs per version)</param>
		/// <returns>Header index data</returns>
		/// <remarks>
		/// Subclasses can override this method to handle specially decompressed data (which may not be fed in using Flate
		/// in future format implementations)
		/// </remarks>
		protected virtual HeaderIndexData ProcessHeaderIndex(byte[] sectionData)
		{
			//Subclasses need to supply the implementation
			throw new NotImplementedException("Decoding library missing!");
		}

		/// <summary>
		/// Reads the headers of the data blocks that have no known length yet
		/// </summary>
		/// <param name="map">Directory map entries obtained from the SFT file</param>
		/// <param name="firstFileglet1BlockOffset">File offset of the firstmost section of the first file stored in a SFT file</param>
		/// <remarks>This should not be relied upon externally; contents subject to change at any time</remarks>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1822:MarkMembersAsStatic")]
		private bool ScanDataBlocks(ICollection<VirtualDirectoryEntry> map, uint firstFileglet1BlockOffset)
		{
			double percentageComplete = 0;
			uint totalDirectoryCount = (uint)map.Count;
			uint currentDirectoryIndex = 0;

			foreach (VirtualDirectoryEntry entry in map)
			{
				currentDirectoryIndex++;

				//How much data we've processed?
				percentageComplete = ((currentDirectoryIndex * 1.0d) / (totalDirectoryCount * 1.0d)) * 100;
				if (percentageComplete < 101)
					this._progressHandler(this, new SftDecodingEventArgs(Convert.ToByte(Math.Floor(percentageComplete)), SftDecodingPhase.DataBlockScan));

				//Make sure this is a file
				if (!(entry is VirtualFile))
					continue;

				//Make sure the file has blocks of data in the file section
				VirtualFile file = (VirtualFile)entry;
				if (file.WorkingBlocks == null)
					continue;
				if (0 == file.WorkingBlocks.Count)
					continue;

				//Loop through all file's blocks
				foreach (VirtualFileBlock blockmapEntry in file.WorkingBlocks)
				{
					//Only blocks without a known length need their header read
					if (0 != blockmapEntry.Length)
						continue;

					//Read block header
					blockmapEntry.ReadHeader(this._decodeSource.Stream, firstFileglet1BlockOffset);
				}

				//We're done scanning file blocks for that file
				file.SnapshotBlocks();
			}
			return true;
		}
		#endregion

		#region IDisposable members
		/// <summary>
		/// Disposes the SFT decoder, releasing unmanaged and managed resources
		/// </summary>
		/// <remarks>Implemented as part of the normal Dispose Pattern (ignores finalizer requests)</remarks>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Method used by the class to ensure proper disposal of managed and 
		/// unmanaged class resources
		/// </summary>
		/// <remarks>
		/// Calling clients should use Dispose - not this private method - to 
		/// dispose a decoder object
		/// 
		/// This implementation of the Dispose pattern ignores finalization calls
		/// </remarks>
		private void Dispose(bool disposing)
		{
			//Make sure that the object isn't disposed twice (since finalize
			//isn't called by end user, we don't need to call parent object)
			if (this._disposed)
				return;
			this._disposed = true;
		}
		#endregion

		#region Family level methods
		/// <summary>
		/// Initializes the decoder with the stream of the SFT file to be processed
		/// </summary>
		/// <param name="stream">Stream used to process the file</param>
		protected void InitializeSftStream(Stream stream)
		{
			//Validate the capabilities of the stream
			if (!stream.CanRead)
				throw new SftReadException("Specified stream does not support seeking and/or reading, preventing proper decoding", null);
			if (!stream.CanSeek)
				throw new SftReadException("Specified stream does not support seeking and/or reading, preventing proper decoding", null);

			//Wrap the stream for synchronized access
			this._decodeSource = new LockedStream(stream);
		}
		#endregion

		#region Dummy event handlers
		/// <summary>
		/// Dummy start routine for the worker threads
		/// </summary>
		/// <param name="state">Thread state object</param>
		private static void DummyWorkerThread(object state) { }

		/// <summary>
		/// Dummy handler for the start event
		/// </summary>
		/// <param name="sender">Object sending the event notification</param>
		private static void DummyStartHandler(object sender, EventArgs args) { } 

		/// <summary>
		/// Dummy handler for the end event
		/// </summary>
		/// <param name="sender">Object sending the event notification</param>
		private static void DummyEndHandler(object sender, EventArgs args) { }

		/// <summary>
		/// Dummy handler for the process event
		/// </summary>
		/// <param name="sender">Object sending the event notification</param>
		private static void DummyProgressHandler(object sender, SftDecodingEventArgs args) { } 
		#endregion
	}
}
