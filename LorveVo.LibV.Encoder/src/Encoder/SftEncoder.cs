#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;

using LorveVo.LibV;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Structures;

using Microsoft.Win32;

#endregion


namespace LorveVo.LibV.Encoder
{
	/// <summary>
	/// Represents an encoder for Lib-V's virtual filesystem
	/// and registry of virtual package (SFT package)
	/// into a readable and streamable raw file format called
	/// Streamed Filesystem Template (SFT) format,
	/// following factory pattern.
	/// </summary>
	/// <remarks>
	/// This class offers easy-to-use encoder for encoding a prepared
	/// SFT package into an SFT file. This encoder class is subclass of
	/// <see cref="LorveVo.LibV.Encoder.SftEncoderBase"/> abstract
	/// class. All the derived methods from the base class can be used.
	/// </remarks>
	/// <seealso cref="LorveVo.LibV.Encoder.SftEncoderBase"/>
	public class SftEncoder : SftEncoderBase
	{
		#region Encoder Methods

		/// <summary>
		/// Encodes and constructs the INDX header section and data
		/// </summary>
		/// <param name="package">
		/// The SFT package to encode
		/// </param>
		/// <param name="secdSize">
		/// The size of SECD section data to encode
		/// </param>
		/// <param name="dmapSize">
		/// The size of DMAP section data to encode
		/// </param>
		/// <param name="bmapSize">
		/// The size of BMAP section data to encode
		/// </param>
		/// <param name="fb1offset">
		/// The FB1 offset to encode in header
		/// </param>
		/// <param name="bmapOffset">
		/// The BMAP offset to encode in header
		/// </param>
		/// <param name="options">
		/// The encoding options
		/// </param>
		/// <param name="entryTable">
		/// The temporary entry table constructed during DMAP section encoding
		/// </param>
		/// <param name="reIndex">
		/// If true, INDX header metadata will be packed with newly created
		/// metadata (if not versioning will be exclude)
		/// </param>
		/// <returns>
		/// Byte array of encoded data ready for write
		/// </returns>
		protected override byte[] EncodeHeaderIndx( //
			SftPackage package, //
			uint secdSize, uint dmapSize, uint bmapSize, //
			ulong fb1offset, ulong bmapOffset, //
			SftEncodingOptions options, //
			IList<VirtualDirectoryEntry> entryTable, bool reIndex)
		{
			// All writes go into a fixed 105-byte buffer, and any failure, such as an out-of-range
			// copy, is rethrown as an SftEncodingException that names the INDX section.
			try
			{
				// Initilize the byte array first as an INDX sectino is always 105 bytes long
				byte[] data = new byte[105];
				// 1) Upon header data first come the Package ID which is GUID/UUID
				Guid packageId = package.Properties.PackageId;
				// Bytes 0 to 8 are left for EncodeCommonHeader: a 4-byte signature at 0, a 4-byte
				// size at 4 and a version byte at 8. Bytes 9 to 12 are not written here. The
				// 16-byte GUID fills offsets 13 to 28, so the version field starts at 29.
				Buffer.BlockCopy(packageId.ToByteArray(), 0, data, 13,
								 4 * sizeof(int));

				// 2) Then follow the file system version, Section Data Size, 
				// DMAP size, and PAYLOAD size
				Buffer.BlockCopy(BitConverter.GetBytes(package.Filesystem.Version), 0,
								 data, 29, sizeof(uint));
				// The fields follow the GUID in a fixed order, and each offset is the previous one
				// plus its width: 29 + 4 = 33, 33 + 4 = 37, 37 + 4 = 41, 41 + 4 = 45.
				Buffer.BlockCopy(BitConverter.GetBytes(secdSize), 0, data, 33,
								 sizeof(uint));
				Buffer.BlockCopy(BitConverter.GetBytes(dmapSize), 0, data, 37,
								 sizeof(uint));
				// This field is 4 bytes wide, so the next one starts at 45.
				Buffer.BlockCopy(BitConverter.GetBytes(package.Filesystem.PackageDataSize),
								 0, data, 41, sizeof(uint));

				// 3) Then BMAP size, LAUNCH_INFO size, FB1 offset, and BMAP offset
				Buffer.BlockCopy(BitConverter.GetBytes(bmapSize), 0, data,
								 45, sizeof(uint));
				// From here on the fields are 8 bytes wide: 49, 57, 65, 73, 81, 89 and 97. The
				// last one ends at 97 + 8 = 105, which is exactly the buffer length.
				Buffer.BlockCopy(BitConverter.GetBytes(package.Filesystem.LaunchDataSize),
								 0, data, 49, sizeof(ulong));

				// Fixed values written on every encode. They do not depend on the package or on
				// the options.
				Buffer.BlockCopy(BitConverter.GetBytes(0L), 0, data, 57,
								 sizeof(ulong));
				// A constant written into the 8-byte field at offset 65.
				Buffer.BlockCopy(BitConverter.GetBytes(62L), 0, data,
								 65, sizeof(ulong));

				// The offsets come from the caller, which has already laid out the file. This
				// method only records them.
				Buffer.BlockCopy(BitConverter.GetBytes(fb1offset), 0, data, 73,
								 sizeof(ulong));
				Buffer.BlockCopy(BitConverter.GetBytes(bmapOffset), 0, data,
								 81, sizeof(ulong));

				// 4) Then is creation and modification time
				if (package.Filesystem.CreationTimeUtc == DateTime.MinValue)
				{
					// We create a new datetime from current
					UpdateFilesystemTimestamp(package.Filesystem, true);
				}
				else if (reIndex)
				{
					// We create a new datetime from current
					UpdateFilesystemTimestamp(package.Filesystem, true);
				}
				else if ((options & SftEncodingOptions.FsTimestamp64Precision)
						 != SftEncodingOptions.FsTimestamp64Precision)
				{
					// Only the modification timestamp is refreshed
					UpdateFilesystemTimestamp(package.Filesystem, false);
				}

				// ToFileTimeUtc cannot take a date before 1601. That is why an unset (MinValue)
				// creation time is refreshed above, before this conversion.
				long creationTime = package.Filesystem.CreationTimeUtc.ToFileTimeUtc();
				// Read after the refresh above, so the value written is the updated one whenever a
				// refresh took place.
				DateTime modTimestamp = package.Filesystem.ModicationTimeUtc;

				// Without a refresh, this stays the package's stored value. That happens only when
				// reIndex is false, the creation time is set, and FsTimestamp64Precision is
				// requested.
				long modTime = modTimestamp.ToFileTimeUtc();

				// Both times are 64-bit UTC file times, little-endian on the usual platforms,
				// since BitConverter follows machine byte order.
				Buffer.BlockCopy(BitConverter.GetBytes(creationTime), 0, data,
								 89, sizeof(ulong));
				Buffer.BlockCopy(BitConverter.GetBytes(modTime), 0, data,
								 97, sizeof(ulong));

				// The common header bytes 0 to 8 are still zero here. The caller must run
				// EncodeCommonHeader on this buffer before writing it.
				return data;
			}
			catch (Exception ex)
			{
				// The original exception is kept as InnerException, so the cause is not lost.
				throw new SftEncodingException(
					"Cannot create INDX header section", ex);
			}
		}

		/// <summary>
		/// Encodes and constructs the PROP header section and data
		/// </summary>
		/// <param name="package">
		/// The SFT package to encode
		/// </param>
		/// <param name="blockSize">
		/// The size of single block for compression
		/// </param>
		/// <param name="compression">
		/// The compression type to use
		/// </param>
		/// <returns>
		/// Byte array of encoded data ready for write
		/// </returns>
		protected override byte[] EncodeHeaderProp(
			SftPackage package, uint blockSize, SftCompressionType compression)
		{
			// PROP is 33 bytes. Bytes 0 to 8 are the common header, BitRate sits at 9 to 12, and
			// bytes 13 to 16 stay zero. Then come the stream ID at 17, compression at 21 and block
			// size at 25. Bytes 29 to 32 stay zero.
			try
			{
				// Initilize data chunk with size of 33 as PROP is always 33 bytes long
				byte[] data = new byte[33];
				// Prefill field with 0s
				data.Initialize();
				// 1) Encode BitRate
				Buffer.BlockCopy(BitConverter.GetBytes(package.Properties.BitRate), 0,
								 data, 9, sizeof(uint));
				// 2) Then, the data stream ID 
				Buffer.BlockCopy(BitConverter.GetBytes(package.Properties.StreamId), 0,
								 data, 17, sizeof(uint));
				// 3) Then, compression type
				Buffer.BlockCopy(BitConverter.GetBytes((uint) compression), 0, data,
								 21, sizeof(uint));
				// 4) And then the block size
				Buffer.BlockCopy(BitConverter.GetBytes(blockSize), 0, data,
								 25, sizeof(uint));

				// Note that the rest is NULL

				return data;
			}
			catch (Exception ex)
			{
				// Any failure while building PROP is reported under one message, with the cause
				// kept as InnerException.
				throw new SftEncodingException(
					"Cannot create PROP header section", ex);
			}
		}

		/// <summary>
		/// Constructs temporary directory map entry table from
		/// SFT package
		/// </summary>
		/// <param name="package">
		/// The SFT package of which to construct dmap entry table from
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encode version to use, affects ordering of lines in 
		/// the table
		/// </param>
		/// <param name="entryTable">
		/// The entry table constructed to output
		/// </param>
		/// <remarks>
		/// We CANNOT use only Directories or only Files for loop, because cannot
		/// predict which one will come first, also the first directory HAS TO be the
		/// root which is nasty for filesize calculation and dmap table construction.
		/// </remarks>
		protected override void ConstructDirectoryMapTable(SftPackage package,
														  SftFileformatVersion
															  encodeAsVersion,
														  out IList<
															  VirtualDirectoryEntry>
															  entryTable)
		{
			// 1) Record the root first
			// 2) For each directory, record its files and then its subdirs, sorted
			// 3) Then descend into every subdir in turn, depth first

			// Set of stacks to store levels, used to store alwayas one level at a time
			Stack<VirtualDirectory> dirLevels = new Stack<VirtualDirectory>();
			// These three stacks always move together. Each level pushes or pops one entry on each
			// stack, so their counts stay equal.
			Stack<int> dirCIndeces = new Stack<int>();
			// This records whether a parent's contents were already listed, so returning to it
			// does not list them again.
			Stack<bool> dirSkipFiles = new Stack<bool>();

			// Set current temporary entry
			VirtualDirectory dirRoot = package.Filesystem.DirectoryRoot;
			// This is the index of the next child subdirectory to descend into. After coming back
			// up from child n it becomes n + 1.
			int dirCIndex = 0;
			bool skipFiles = false;

			// The table is built in pre-order. Each directory's sorted files come first, then its
			// sorted subdirectories, and only after that does the walk descend into the first
			// subdirectory.
			entryTable = new List<VirtualDirectoryEntry>();
			// The root is always the first entry
			entryTable.Add(dirRoot);

			// Example: root with file b, file a and subdirs y and x (x holding file c) gives root,
			// a, b, x, y, c. Subdirectories are listed before their contents are visited.
			do
			{
				// Order all directories of the current directory
				SortedList<string, VirtualDirectory> dirSubdirs =
					new SortedList<string, VirtualDirectory>(dirRoot.Directories.Count);
				// SortedList.Add throws on a duplicate key. Two subdirectories with the same name
				// in one directory stop the encode here.
				foreach (VirtualDirectory subdir in dirRoot.Directories)
				{
					// Add on the list
					dirSubdirs.Add(subdir.Name, subdir);
				}

				// Contents are recorded only once per directory
				if (!skipFiles)
				{
					// SORTED in directory entry record table and do this now and add on list
					SortedList<string, VirtualDirectoryEntry> sortedFileEntries =
						new SortedList<string, VirtualDirectoryEntry>(dirRoot.Files.Count);
					// Files are keyed by their exact name, and an equal name twice throws here.
					// The sort is by string comparison of the names, not by insertion order.
					foreach (VirtualFile dFile in dirRoot.Files)
					{
						// Add on sorted list
						sortedFileEntries.Add(dFile.Name, dFile);
					}

					// 2.1) Enumerate files in sorted fashion
					for (int o = 0; o < sortedFileEntries.Values.Count; o++)
					{
						// And every loop, check if entry was not already added
						if (!entryTable.Contains(sortedFileEntries.Values[o]))
						{
							// If not, append
							entryTable.Add(sortedFileEntries.Values[o]);
						}
					}

					// 2.2) For each subdir perform in sorted fashion
					for (int o = 0; o < dirSubdirs.Values.Count; o++)
					{
						// And every loop, check if directory was not already added
						if (!entryTable.Contains(dirSubdirs.Values[o]))
						{
							// If not, append
							entryTable.Add(dirSubdirs.Values[o]);
						}
					}

					// Set before descending, so this flag is pushed as true and the directory is
					// not listed a second time when the walk comes back.
					skipFiles = true;
				}

				// 3) If there is still a subdirectory to visit, go down
				if (dirCIndex < dirSubdirs.Values.Count)
				{
					// Fill all current data about parent to the stack
					dirLevels.Push(dirRoot);
					// The parent's position is saved so the walk can resume with the next sibling
					// after this subtree is finished.
					dirCIndeces.Push(dirCIndex);
					dirSkipFiles.Push(skipFiles);
					// Get the next subdirectory as current now
					dirRoot = dirSubdirs.Values[dirCIndex];
					// A new directory starts at its first subdirectory, and its own files have not
					// been listed yet.
					dirCIndex = 0;
					skipFiles = false;

					// The sorted subdirectory list is rebuilt at the top of every pass. Its order
					// does not change, so the index stays valid across passes.
					continue;
				}

				// This point is reached only once every child of the current directory has been
				// visited. With an empty stack that directory is the root, so the walk is done.
				if (dirLevels.Count == 0)
				{
					// No more level to be explored, break
					break;
				}
				
				// Now, go back up and continue with the next sibling
				dirRoot = dirLevels.Pop();
				// Moves on to the sibling after the one just finished. If none is left, the next
				// pass climbs one more level.
				dirCIndex = dirCIndeces.Pop() + 1;
				skipFiles = dirSkipFiles.Pop();
			}
			while (dirRoot != null);

			// For Version3 and earlier, the pre-order table is returned as is. Later versions
			// reorder it by depth below.
			if (encodeAsVersion > SftFileformatVersion.Version3)
			{
				// Construct directory map now, entries are grouped by their depth
				IDictionary<uint, IList<VirtualDirectoryEntry>> dirMap =
					new Dictionary<uint, IList<VirtualDirectoryEntry>>();
				// Track the walked entry and the parent of the current sibling group
				VirtualDirectoryEntry parentDir = null;
				// A reference that differs from the current entry's Parent marks the start of a
				// new sibling group. The root has a null Parent, so at first it does not start a
				// group.
				VirtualDirectory parentsParentDir = null;
				// The sorted list to contain entries of a single sibling group
				SortedList<string, VirtualDirectoryEntry> levelEntryList =
					new SortedList<string, VirtualDirectoryEntry>();
				// The lvel index
				uint levelNumber = 0;

				// Go through entry table
				foreach (VirtualDirectoryEntry dEntry in entryTable)
				{
					// Depth counts the steps to the root: the root is 0 and its direct children
					// are 1.
					uint entryLevel = 0;
					// Store dir
					parentDir = dEntry;

					// A new parent starts a new group of siblings
					if (dEntry.Parent != parentsParentDir)
					{
						// RELEASE THE LIST TO THE DIRMAP
						if (!dirMap.ContainsKey(levelNumber))
						{
							// A group is released under levelNumber, which still holds the
							// previous entry's depth. That is the depth of the group being closed,
							// because levelNumber is updated only after the entry is added.
							dirMap.Add(levelNumber, new List<VirtualDirectoryEntry>());
						}

						// For every entry in level list ..
						foreach (VirtualDirectoryEntry levelEntry in levelEntryList.Values)
						{
							// Release to the very end
							dirMap[levelNumber].Add(levelEntry);
						}

						// Make new list instead of resetting
						levelEntryList = new SortedList<string, VirtualDirectoryEntry>();
						// From here on, entries sharing this parent build up in the fresh list
						// until the parent changes.
						parentsParentDir = dEntry.Parent;
					}

					// Count the levels up to the root
					while (parentDir.Parent != null)
					{
						// Jump dirs up one level
						parentDir = parentDir.Parent;
						// And level
						entryLevel++;
					}

					// We store only lower case, assuming it doesnt matter which case it is
					levelEntryList.Add(dEntry.Name.ToLowerInvariant(), dEntry);
					// Keys are lower-cased names. Two siblings whose names differ only in case
					// collide, and SortedList.Add throws.
					levelNumber = entryLevel;
				}

				// Do the last fixing iteration as well
				if (!dirMap.ContainsKey(levelNumber))
				{
					// The loop leaves the last sibling group unreleased, so it is flushed here
					// under the depth of the final entry.
					dirMap.Add(levelNumber, new List<VirtualDirectoryEntry>());
				}

				// For every entry in level list ..
				foreach (VirtualDirectoryEntry levelEntry in levelEntryList.Values)
				{
					// Release to the very end
					dirMap[levelNumber].Add(levelEntry);
				}

				// Release this to entry table as enumeration is from 0 to ...
				entryTable.Clear();
				// This reads depths 0, 1, 2 and so on up to Count - 1. Every depth from 0 to the
				// deepest must have an entry, because a missing key would make the indexer throw.
				// In a tree reached from the root, no depth is skipped.
				for (uint i = 0; i < dirMap.Keys.Count; i++)
				{
					// Within one depth, groups keep the order in which their parents appeared, and
					// each group is sorted by its lower-cased name.
					foreach (VirtualDirectoryEntry levelEntry in dirMap[i])
					{
						// ... which means that the very first is ROOT
						entryTable.Add(levelEntry);
					}
				}
			}
		}
		#endregion

	    /// <summary>
		/// Initializes the encoder, initialization must fulfill 
		/// any other conditions imposed by single true encoder's logic
		/// </summary>
		/// <param name="packageToEncode">
		/// The package that should encoder encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encode as version
		/// </param>
		/// <param name="blockSizeToUse">
		/// The block size used in compression
		/// </param>
		/// <param name="compressionToUse">
		/// The compression algorithm to use
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  uint blockSizeToUse,
									  SftCompressionType compressionToUse)
		{
			// The shortest overloads all forward, in the end, to the five-argument form. Values
			// not given are taken from the package's own properties.
			this.InitializeEncoder(packageToEncode, encodeAsVersion, blockSizeToUse,
								   compressionToUse, null);
		}

		/// <summary>
		/// Initializes encoder, which allows manupulation with the SFT package
		/// by setting additional private properties
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		/// <param name="blockSizeToUse">
		/// The block size to use in compression
		/// </param>
		/// <param name="compressionToUse">
		/// The compression to use
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  uint blockSizeToUse,
									  SftCompressionType compressionToUse,
									  EncodingAdditionalParameters
										  additionalParameters)
		{
			// The fields are assigned before the null check. A null package throws, but it still
			// leaves these settings changed and _initialized untouched.
			_sftPackage = packageToEncode;
			_encodeAsSetting = encodeAsVersion;
			_blockSizeSetting = blockSizeToUse;
			_compressionSetting = compressionToUse;
			// Overloads that read packageToEncode.Properties or FileformatVersion dereference it
			// first, so for them a null package fails before reaching this check.
			if (packageToEncode == null)
			{
				// ArgumentNullException carries the parameter name, so the caller can tell which
				// argument was missing.
				throw new ArgumentNullException("packageToEncode");
			}
			// Set the additional parameters to use
			AdditionalParameters = additionalParameters;
			// Set as initialized
			_initialized = true;
		}

		/// <summary>
		/// Initializes encoder, while the encoding setting will inherit those
		/// properties from the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		/// <param name="blockSizeToUse">
		/// The block size to use in compression
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  uint blockSizeToUse,
									  EncodingAdditionalParameters
										  additionalParameters)
		{
			// The compression setting is taken from the package's Properties.Compression.
			this.InitializeEncoder(packageToEncode, encodeAsVersion, blockSizeToUse,
								   packageToEncode.Properties.Compression,
								   additionalParameters);
		}

		/// <summary>
		/// Initializes encoder, while the encoding setting will inherit those
		/// properties from the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		/// <param name="blockSizeToUse">
		/// The block size to use in compression
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  uint blockSizeToUse)
		{
			// Both compression and additional parameters fall back: the first to the package's
			// setting, the second to null.
			this.InitializeEncoder(packageToEncode, encodeAsVersion, blockSizeToUse,
								   packageToEncode.Properties.Compression, null);
		}

		/// <summary>
		/// Initializes encoder, which allows manupulation with the SFT package
		/// by setting additional private properties, while the FileformatVersion
		/// property will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="blockSizeToUse">
		/// The block size to use in compression
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode, uint blockSizeToUse,
									  EncodingAdditionalParameters
										  additionalParameters)
		{
			// The version comes from the package's own FileformatVersion, so the output keeps the
			// package's format unless a different version is passed.
			this.InitializeEncoder(packageToEncode, packageToEncode.FileformatVersion,
								   blockSizeToUse, packageToEncode.Properties.Compression,
								   additionalParameters);
		}

		/// <summary>
		/// Initializes encoder, while the FileformatVersion
		/// property will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="blockSizeToUse">
		/// The block size to use in compression
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode, uint blockSizeToUse)
		{
			// Only the block size is given. Version and compression come from the package, and
			// there are no additional parameters.
			this.InitializeEncoder(packageToEncode, packageToEncode.FileformatVersion,
								   blockSizeToUse, packageToEncode.Properties.Compression,
								   null);
		}

		/// <summary>
		/// Initializes encoder, while the encoding setting (BlockSize) property
		/// will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  EncodingAdditionalParameters
										  additionalParameters)
		{
			// The block size is taken from the package's Properties.BlockSize.
			this.InitializeEncoder(packageToEncode, encodeAsVersion,
								   packageToEncode.Properties.BlockSize,
								   packageToEncode.Properties.Compression,
								   additionalParameters);
		}

		/// <summary>
		/// Initializes encoder, while the encoding setting (BlockSize) property
		/// will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion)
		{
			// Block size and compression come from the package, and there are no additional
			// parameters.
			this.InitializeEncoder(packageToEncode, encodeAsVersion,
								   packageToEncode.Properties.BlockSize,
								   packageToEncode.Properties.Compression, null);
		}

		/// <summary>
		/// Initializes encoder, which allows manupulation with the SFT package
		/// by setting additional private properties, while the FileformatVersion
		/// and BlockSize properties will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		/// <remarks>
		/// This method calls <code>InitializeEncoder(SftPackage,
		/// SftFileformatVersion, uint, SftCompressionType, EncodingAdditionalParameters)</code>
		/// method
		/// </remarks>
		public void InitializeEncoder(SftPackage packageToEncode,
									  EncodingAdditionalParameters additionalParameters)
		{
			// Everything but the additional parameters comes from the package.
			this.InitializeEncoder(packageToEncode, packageToEncode.FileformatVersion,
								   packageToEncode.Properties.BlockSize,
								   packageToEncode.Properties.Compression,
								   additionalParameters);
		}

		/// <summary>
		/// Initializes encoder, while the compression setting (FileformatVersion and 
		/// BlockSize) properties will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode)
		{
			// With no other argument, every setting comes from the package.
			this.InitializeEncoder(packageToEncode, packageToEncode.FileformatVersion,
								   packageToEncode.Properties.BlockSize,
								   packageToEncode.Properties.Compression, null);
		}


		/// <summary>
		/// Initializes encoder, while the FileformatVersion and BlockSize
		/// properties will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="compressionToUse">
		/// The compression to use
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftCompressionType compressionToUse,
									  EncodingAdditionalParameters
										  additionalParameters)
		{
			// Only the compression is overridden. Version and block size come from the package.
			this.InitializeEncoder(packageToEncode, packageToEncode.FileformatVersion,
								   packageToEncode.Properties.BlockSize,
								   compressionToUse, additionalParameters);
		}


		/// <summary>
		/// Initializes encoder, while the FileformatVersion and BlockSize
		/// properties will inherit the setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="compressionToUse">
		/// The compression to use
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftCompressionType compressionToUse)
		{
			// Same as above, but with no additional parameters.
			this.InitializeEncoder(packageToEncode, packageToEncode.FileformatVersion,
								   packageToEncode.Properties.BlockSize, compressionToUse,
								   null);
		}


		/// <summary>
		/// Initializes encoder, while the BlockSize property will inherit the
		/// setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		/// <param name="compressionToUse">
		/// The compression to use
		/// </param>
		/// <param name="additionalParameters">
		/// Additional parameters
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  SftCompressionType compressionToUse,
									  EncodingAdditionalParameters
										  additionalParameters)
		{
			// Version and compression are given, and only the block size comes from the package.
			this.InitializeEncoder(packageToEncode, encodeAsVersion,
								   packageToEncode.Properties.BlockSize,
								   compressionToUse, additionalParameters);
		}


		/// <summary>
		/// Initializes encoder, while the BlockSize property will inherit the
		/// setting in the package
		/// </summary>
		/// <param name="packageToEncode">
		/// The package to encode
		/// </param>
		/// <param name="encodeAsVersion">
		/// The encoding version to use
		/// </param>
		/// <param name="compressionToUse">
		/// The compression to use
		/// </param>
		public void InitializeEncoder(SftPackage packageToEncode,
									  SftFileformatVersion encodeAsVersion,
									  SftCompressionType compressionToUse)
		{
			// Same as above, but with no additional parameters.
			this.InitializeEncoder(packageToEncode, encodeAsVersion,
								   packageToEncode.Properties.BlockSize, compressionToUse,
								   null);
		}

		/// <summary>
		/// Encodes the ensured data to the sft file
		/// </summary>
		/// <param name="sectionTid">
		/// The section to encode type ID
		/// </param>
		/// <param name="fileformat">
		/// The fileformat to encode as
		/// </param>
		/// <param name="sectionDataToEncode">
		/// The section data to encode, to which the right header needs to be appended
		/// </param>
		/// <param name="sizeOfSection">
		/// The size of section
		/// </param>
		protected override void EncodeCommonHeader(SftSectionTypeIdentifier sectionTid,
												   SftFileformatVersion fileformat,
												   byte[] sectionDataToEncode,
												   uint sizeOfSection)
		{
			// Get the section Section Identifier Type
			switch (sectionTid)
			{
				// Every case writes the 4-byte signature at 0 and the version byte at 8. The size
				// is written at 4 after the switch. So the buffer must be at least 9 bytes long
				// and have its section data starting at 9 or later.
				case SftSectionTypeIdentifier.FileHeader:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.SmffSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Version 1 gets version byte 0x01, version 2 and above get 0x02
						if (fileformat == SftFileformatVersion.Version1)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x01;
						}
						else if (fileformat >= SftFileformatVersion.Version2)
						{
							// Add offset version
							sectionDataToEncode[8] = 0x02;
						}
					}
					// For FileHeader, any version below Version1 leaves byte 8 as it was.
					break;
				case SftSectionTypeIdentifier.Properties:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.PropSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);
						// Any known version gets version byte 0x01
						if (fileformat >= SftFileformatVersion.Version1)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x01;
						}
					}
					// For Properties, the version byte is the same for every version from Version1
					// up.
					break;
				case SftSectionTypeIdentifier.IndexHeader:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.IndxSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Any known version gets version byte 0x02
						if (fileformat >= SftFileformatVersion.Version1)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x02;
						}
					}
					// INDX gets version byte 0x02 for every version from Version1 up.
					break;
				case SftSectionTypeIdentifier.DataStream:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.DsftSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Only version 3 and above get version byte 0x01
						if (fileformat >= SftFileformatVersion.Version3)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x01;
						}
					}
					// Below Version3, byte 8 of the data stream header keeps whatever the buffer
					// held, zero for a new array.
					break;
				case SftSectionTypeIdentifier.FileBlock:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.DataSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Any known version gets version byte 0x01
						if (fileformat >= SftFileformatVersion.Version1)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x01;
						}
					}
					// FileBlock gets 0x01 from Version1 up.
					break;
				case SftSectionTypeIdentifier.Control:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.ContSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Only version 2 and above get version byte 0x01
						if (fileformat >= SftFileformatVersion.Version2)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x01;
						}
					}
					// For Version1, byte 8 of the control header is not set.
					break;
				case SftSectionTypeIdentifier.ControlIndex:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.CidxSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Version 1 and 2 get version byte 0x02, version 3 and above 0x03
						if (fileformat >= SftFileformatVersion.Version1)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x02;
						}
						// The order matters: the Version3 check runs after the Version1 check, so
						// its 0x03 overwrites the 0x02 for later versions.
						if (fileformat >= SftFileformatVersion.Version3)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x03;
						}
					}
					// The result is 0x02 for Version1 and Version2, and 0x03 from Version3 on.
					break;
				case SftSectionTypeIdentifier.BoundsMap:
					{
						// Header section
						// Append the data into the array
						Buffer.BlockCopy(SftConstants.BmapSignature, 0,
										 sectionDataToEncode,
										 0,
										 4);

						// Version 1 and 2 get version byte 0x01, version 3 and above 0x02
						if (fileformat >= SftFileformatVersion.Version1)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x01;
						}
						// The order matters in the same way: the later check raises the byte from
						// 0x01 to 0x02.
						if (fileformat >= SftFileformatVersion.Version3)
						{
							// Add offset value
							sectionDataToEncode[8] = 0x02;
						}
					}
					// The result is 0x01 for Version1 and Version2, and 0x02 from Version3 on.
					break;
				default:
					// For an unknown section type, neither the signature nor the version byte is
					// written, but the size below still is.
					break;
			}

			// Append the size at the end
			Buffer.BlockCopy(BitConverter.GetBytes(sizeOfSection), 0,
							 sectionDataToEncode,
							 4,
							 sizeof (int));
		}

		/// <summary>
		/// Encodes the ensured data to the sft file
		/// </summary>
		/// <param name="sectionTid">
		/// The section to encode type ID
		/// </param>
		/// <param name="fileformat">
		/// The fileformat to encode as
		/// </param>
		/// <param name="sectionDataToEncode">
		/// The section data to encode, to which the right header needs to be appended
		/// </param>
		protected override void EncodeCommonHeader(SftSectionTypeIdentifier sectionTid,
												   SftFileformatVersion fileformat,
												   byte[] sectionDataToEncode)
		{
			// The size recorded is the whole buffer length, common header bytes included. For INDX
			// that gives 105, and for PROP 33.
			EncodeCommonHeader(sectionTid, fileformat, sectionDataToEncode,
								((uint) sectionDataToEncode.Length));
		}

		#region Encode to File
		/// <summary>
		/// Encodes the initialized package <see cref="LibV.SftPackage"/> to the
		/// SFT file format
		/// </summary>
		/// <param name="encodeToFile">
		/// The file to encode to
		/// </param>
		/// <param name="encodingOptions">
		/// The options applicable to the encoding engine (INDEX header, Version
		/// settings)
		/// </param>
		/// <returns>
		/// encoded <see cref="SftPackage"/> object
		/// </returns>
		public SftPackage Encode(string encodeToFile,
								 SftEncodingOptions encodingOptions)
		{
			// These are declared outside the try blocks so that the finally block can close the
			// stream, and the result can be returned after it.
			FileStream sftOutputStream = null;
			SftPackage sftOutputPackage = null;

			// Check if directory exists
			if (Path.GetDirectoryName(encodeToFile) != string.Empty &&
				!Directory.Exists(Path.GetDirectoryName(encodeToFile)))
			{
				// This check runs before any file is created, so a missing folder leaves nothing
				// behind on disk.
				throw new SftEncodingException("Directory '" +
											   Path.GetDirectoryName(encodeToFile) +
											   "' does not exist in order to write SFT file into it");
			}
			try
			{
				// Open and create sft file output
				sftOutputStream = File.Open(encodeToFile,
											FileMode.Create,
											FileAccess.ReadWrite,
											FileShare.None);
			}
			catch (Exception ex)
			{
				// FileMode.Create truncates an existing file. From this point a failed encode can
				// leave a partial or empty file.
				throw new SftEncodingException("Cannot create '" + encodeToFile +
											   "' for encoding", ex);
			}

			// A failed encode is wrapped, except for license errors, which reach the caller with
			// their own type.
			try
			{
				// Pass the operation to the encoder
				sftOutputPackage = Encode(sftOutputStream, encodingOptions); ;
			}
			catch (InvalidLicenseException iex)
			{
				// This stops an InvalidLicenseException from being caught by the general handler
				// below and wrapped.
				throw iex;
			}
			catch (Exception ex)
			{
				// Every other failure becomes an SftEncodingException, with the cause kept as
				// InnerException.
				throw new SftEncodingException("Package encoding did not complete", ex);
			}
			finally
			{
				// Close the stream as its good practice
				if (sftOutputStream != null)
				{
					// This runs on success and on failure, so the file is always released.
					sftOutputStream.Close();
					sftOutputStream.Dispose();
				}
			}
			
			// On a failure this line is never reached, because the exception leaves the method
			// after the finally block.
			return sftOutputPackage;
		}
		#endregion

		#region Output Encode to Stream
		/// <summary>
		/// Encodes the initialized package <see cref="LibV.SftPackage"/> to the
		/// SFT file format
		/// </summary>
		/// <param name="encodeToStream">
		/// The output stream to encode to
		/// </param>
		/// <param name="encodingOptions">
		/// The options applicable to the encoding engine (INDEX header, Version
		/// settings)
		/// </param>
		/// <returns>
		/// encoded <see cref="SftPackage"/> object
		/// </returns>
		public SftPackage Encode(Stream encodeToStream,
								 SftEncodingOptions encodingOptions)
		{
			// Pass all operations to the super object
			return base.Encode(encodeToStream, encodingOptions);
		}
		#endregion

		/// <summary>
		/// Supplies the external library license key for this encoder library
		/// </summary>
		/// <param name="key">The key to supply</param>
		[Obsolete(
			"This method is deprecated, use main Lib-V Core assembly's LibV.SupplyLicense() method instead.")]
		public static void SupplyLicense(String key)
		{
			// This forwards to the core assembly's LibV.SupplyLicense without any extra handling.
			LibV.SupplyLicense(key);
		}

		#region Encoder Virtual Registry
		/// <summary>
		/// Check and add virtual services registry keys
		/// </summary>
		/// <param name="package">
		/// The package for which to check and add sufficient registry keys in the 
		/// package's virtual machine
		/// </param>
		/// <param name="managedKey">
		/// The created or found managed key
		/// </param>
		/// <param name="servicesKey">
		/// The created or found sevices key
		/// </param>
		/// <returns>
		/// If the checking was finished successfully, true is returned, false otherwise.
		/// </returns>
		protected override bool GetVirtualServicesKeys(SftPackage package,
													  out VirtualRegistryKey
														  managedKey,
													  out VirtualRegistryKey servicesKey)
		{
			// Check input parameters
			if (package == null)
			{
				// Out parameters must be assigned on every path, even when false is returned.
				managedKey = servicesKey = null;
				return false;
			}
			if (package.VirtualEnvironment == null)
			{
				// The same early exit applies when the package has no virtual environment.
				managedKey = servicesKey = null;
				return false;
			}
			if (package.VirtualEnvironment.VirtualRegistry == null)
			{
				// Nothing is created when the registry itself is missing. The method only fills a
				// registry that already exists.
				managedKey = servicesKey = null;
				return false;
			}

			// Find machine entry
			VirtualRegistryKey machineKey =
				package.VirtualEnvironment.VirtualRegistry.ContainsKey("MACHINE")
					? package.VirtualEnvironment.VirtualRegistry.GetKey("MACHINE")
					: null;

			// Add HKLM on the root if does not exist
			if (machineKey == null)
			{
				package.VirtualEnvironment.VirtualRegistry.Add(
					new VirtualRegistryKey("MACHINE"));
				// The key is read back after Add, so later code works with the instance the
				// registry holds.
				machineKey =
					package.VirtualEnvironment.VirtualRegistry.GetKey("MACHINE");
			}

			// Fix the timestamp of machine key
			UpdateVirtualRegistryKeyTimestamp(machineKey);

			// Find SYSTEM Subkey in HKLM
			VirtualRegistryKey systemKey =
				machineKey.ContainsKey("SYSTEM")
					? machineKey.GetKey("SYSTEM")
					: null;

			// Each level of MACHINE\SYSTEM\CurrentControlSet\Services\sft-managed-services is
			// found or created in turn. Existing keys and their contents are kept.
			if (systemKey == null)
			{
				// The parent always exists at this point, because the previous step created it if
				// it was missing.
				machineKey.Add(new VirtualRegistryKey("SYSTEM"));
				systemKey = machineKey.GetKey("SYSTEM");
			}

			// Fix the timestamp of system key
			UpdateVirtualRegistryKeyTimestamp(systemKey);

			// Find CurrentControlSet within SYSTEM subkey
			VirtualRegistryKey controlSetKey =
				systemKey.ContainsKey("CurrentControlSet")
					? systemKey.GetKey("CurrentControlSet")
					: null;

			// The lookup uses the exact string given here. Whether the match ignores case is
			// decided by ContainsKey.
			if (controlSetKey == null)
			{
				systemKey.Add(new VirtualRegistryKey("CurrentControlSet"));
				controlSetKey = systemKey.GetKey("CurrentControlSet");
			}

			// Fix the timestamp of current control set key
			UpdateVirtualRegistryKeyTimestamp(controlSetKey);

			// From now cannot be rejected as wont be null, get 'Services' key 
			servicesKey =
				controlSetKey.ContainsKey("Services")
					? controlSetKey.GetKey(
						"Services")
					: null;
			// Past the null checks above, every parent is present, so this branch cannot fail for
			// lack of a parent.
			if (servicesKey == null)
			{
				controlSetKey.Add(new VirtualRegistryKey("Services"));
				servicesKey = controlSetKey.GetKey("Services");
			}

			// Fix the timestamp of services key
			UpdateVirtualRegistryKeyTimestamp(servicesKey);

			// Find sft-managed services subkey
			managedKey =
				servicesKey.ContainsKey("sft-managed-services")
					? servicesKey.GetKey("sft-managed-services")
					: null;

			// Only this key is reset below. Its default value and attributes are overwritten even
			// when it already existed.
			if (managedKey == null)
			{
				servicesKey.Add(new VirtualRegistryKey("sft-managed-services"));
				managedKey = servicesKey.GetKey("sft-managed-services");
			}

			// Fix the timestamp of managed services key
			UpdateVirtualRegistryKeyTimestamp(managedKey);

			// Clear the default value
			managedKey.Default = null;
			// Add the empty signature
			managedKey.RegistryAttributes = VirtualRegistryAttributes.EmptyKeyFlag;

			// True is returned only after both out keys have been set to keys that exist in the
			// registry.
			return true;
		}

		/// <summary>
		/// Performs the virtual service encoding into registry: an empty sub key
		/// under 'sft-managed-services' key and a sub key holding the service
		/// values under the services key
		/// </summary>
		/// <param name="vService">
		/// The <see cref="VirtualService"/> object to prepare and encode
		/// </param>
		/// <param name="mngServicesKey">
		/// The management services key under which the service object's key will be
		/// created as a subkey 
		/// </param>
		/// <param name="servicesKey">
		/// The services key
		/// </param>
		protected override void EncodeVirtualServiceToRegistry(VirtualService vService,
															  VirtualRegistryKey
																  mngServicesKey,
															  VirtualRegistryKey
																  servicesKey)
		{
			// Create new subkey
			VirtualRegistryKey serviceKey =
				new VirtualRegistryKey(
					vService.Name);

			// Set the empty attributes
			serviceKey.RegistryAttributes = VirtualRegistryAttributes.EmptyKeyFlag;

			// Set the null to serviceKey Default
			serviceKey.Default = null;
			// Append subkey on managed services key
			mngServicesKey.Add(serviceKey);

			// Create the key subkey to manage persistent informations about the service
			VirtualRegistryKey serviceMngKey =
				new VirtualRegistryKey(
					vService.Name);
			// Set the empty attributes
			serviceMngKey.RegistryAttributes = VirtualRegistryAttributes.EmptyKeyFlag;

			#region Creation of Values for MSD subkeys

			// 1) DependOnService ---------------------------------------#
			if (vService.DependOnService != null)
			{
				// Each optional value is added only when the service property is non-null. Absent
				// settings produce no value at all, rather than an empty one.
				VirtualRegistryValue dependOnServiceValue =
					new VirtualRegistryValue("DependOnService",
											 RegistryValueKind.MultiString);
				// The data is the service's own object assigned as is, which fits a MultiString
				// value.
				dependOnServiceValue.Data = vService.DependOnService;
				dependOnServiceValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on subkey
				serviceMngKey.Add(dependOnServiceValue);
			}

			// 2) Description -------------------------------------------#
			if (vService.Description != null)
			{
				VirtualRegistryValue descriptionValue =
					new VirtualRegistryValue("Description",
											 RegistryValueKind.String);
				// A String value holding the service description.
				descriptionValue.Data = vService.Description;
				descriptionValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on key
				serviceMngKey.Add(descriptionValue);
			}

			// 3) DisplayName -------------------------------------------#
			if (vService.DisplayName != null)
			{
				VirtualRegistryValue serviceNameValue =
					new VirtualRegistryValue("DisplayName",
											 RegistryValueKind.String);
				// The DisplayName registry value is filled from the service's DisplayName.
				serviceNameValue.Data = vService.DisplayName;
				serviceNameValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on key
				serviceMngKey.Add(serviceNameValue);
			}
			// 4) ErrorControl ------------------------------------------#
			VirtualRegistryValue errCtlValue =
				new VirtualRegistryValue("ErrorControl",
										 RegistryValueKind.DWord);
			// ErrorControl, Start and Type are always written. Each enum is stored as its integer
			// value in a DWord.
			errCtlValue.Data = (int) vService.ErrorControl;
			errCtlValue.RegistryAttributes = VirtualRegistryAttributes.Default;

			// Append the value on key
			serviceMngKey.Add(errCtlValue);

			// 5) Start -------------------------------------------------#
			VirtualRegistryValue startValue =
				new VirtualRegistryValue("Start",
										 RegistryValueKind.DWord);
			// The startup type enum is stored as its integer value.
			startValue.Data = (int) vService.StartupType;
			startValue.RegistryAttributes = VirtualRegistryAttributes.Default;

			// Append the value on key
			serviceMngKey.Add(startValue);

			// 6) Type --------------------------------------------------#
			VirtualRegistryValue typeValue =
				new VirtualRegistryValue("Type",
										 RegistryValueKind.DWord);
			// The service type enum is stored as its integer value.
			typeValue.Data = (int) vService.ServiceType;
			typeValue.RegistryAttributes = VirtualRegistryAttributes.Default;

			// Append the value on key
			serviceMngKey.Add(typeValue);

			// 7) ImagePath ---------------------------------------------#
			if (vService.ImagePath != null)
			{
				VirtualRegistryValue imagePathValue =
					new VirtualRegistryValue("ImagePath",
											 RegistryValueKind.String);
				// A String value; the path text is stored as given.
				imagePathValue.Data = vService.ImagePath;
				imagePathValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on key
				serviceMngKey.Add(imagePathValue);
			}

			// 8) Group -------------------------------------------------#
			if (vService.Group != null)
			{
				VirtualRegistryValue groupValue =
					new VirtualRegistryValue("Group",
											 RegistryValueKind.String);
				// Group is written only when the service has one.
				groupValue.Data = vService.Group;
				groupValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on key
				serviceMngKey.Add(groupValue);
			}

			// 9) DependOnGroup -----------------------------------------#
			if (vService.DependOnGroup != null)
			{
				VirtualRegistryValue dependOnGroupValue =
					new VirtualRegistryValue("DependOnGroup",
											 RegistryValueKind.MultiString);
				// Another MultiString value, filled from the service's DependOnGroup.
				dependOnGroupValue.Data = vService.DependOnGroup;
				dependOnGroupValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on subkey
				serviceMngKey.Add(dependOnGroupValue);
			}

			// 10) Tag --------------------------------------------------#
			if (vService.Tag != null)
			{
				VirtualRegistryValue tagValue =
					new VirtualRegistryValue("Tag",
											 RegistryValueKind.DWord);
				// A nullable Tag is unwrapped with .Value, which is safe only because of the null
				// check above.
				tagValue.Data = vService.Tag.Value;
				tagValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on subkey
				serviceMngKey.Add(tagValue);
			}

			// 11) DelayedAutostart -------------------------------------#
			if (vService.IsAutostartDelayed != null)
			{
				VirtualRegistryValue delayedAutostartValue =
					new VirtualRegistryValue("DelayedAutostart",
											 RegistryValueKind.DWord);
				// The nullable flag becomes a DWord: true gives 1 and false gives 0. A null flag
				// writes no value.
				delayedAutostartValue.Data = ((bool) vService.IsAutostartDelayed) ? 1 : 0;
				delayedAutostartValue.RegistryAttributes =
					VirtualRegistryAttributes.Default;

				// Append the value on subkey
				serviceMngKey.Add(delayedAutostartValue);
			}

			// 12) RequiredPrivileges -----------------------------------#
			if (vService.RequiredPrivileges != null)
			{
				VirtualRegistryValue reqPrivsValue =
					new VirtualRegistryValue("RequiredPrivileges",
											 RegistryValueKind.MultiString);
				// A MultiString value, filled from RequiredPrivileges.
				reqPrivsValue.Data = vService.RequiredPrivileges;
				reqPrivsValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on subkey
				serviceMngKey.Add(reqPrivsValue);
			}

			// 13) FailureActions ---------------------------------------#
			if (vService.FailureActions != null)
			{
				VirtualRegistryValue failureActionsValue =
					new VirtualRegistryValue("FailureActions",
											 RegistryValueKind.Binary);
				// A Binary value holding the failure actions data as provided.
				failureActionsValue.Data = vService.FailureActions;
				failureActionsValue.RegistryAttributes = VirtualRegistryAttributes.Default;

				// Append the value on subkey
				serviceMngKey.Add(failureActionsValue);
			}
			#endregion

			// Append the created service key under the services key
			servicesKey.Add(serviceMngKey);
		}
		#endregion
	}
}
