using System;
using System.Collections.Generic;
using System.IO;

using App.SftEncoding;
using LorveVo.LibV.Structures;
using LorveVo.LibV.Utility;
using LorveVo.LibV.Exceptions;

namespace LorveVo.LibV.Encoder
{
    /// <summary>
    /// SFT serializer/encoder base class
    /// </summary>
    public partial class SftEncoderBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        protected SftEncoderBase()
        {
            // Empty handlers are subscribed so that raising the events never meets a null
            // delegate.
            PackageEncodingStart += OnEncodingStart;
            PackageEncodingEnd += OnEncodingEnd;
            PackageEncodingProgress += OnEncodingProgress;

            // Encode refuses to run until this flag is set.
            _initialized = true;
        }

        /// <summary>
        /// File format this instance is set to produce
        /// </summary>
        public SftFileformatVersion EncodingFormat
		{ get { return _encodeAsSetting; } }

        /// <summary>
        /// Files block size used for encoding packages with this instance
        /// </summary>
        public uint EncodingBlocksize
		{ get { return _blockSizeSetting; } }

        /// <summary>
        /// Data compression algorithm used by this instance to encode packages
        /// </summary>
        public SftCompressionType EncodingCompression
		{ get { return _compressionSetting; } }

        /// <summary>
        /// Additional parameters used by the current instance
        /// </summary>
        protected EncodingAdditionalParameters AdditionalParameters
		{ get; set; }

		/// <summary>
		/// Encodes the current package to the specified output stream
        /// <param name="encodeToStream">Stream to encode package to</param>
		/// <param name="encodingOptions">Package serialization options</param>
		/// <returns>Clone of the package that was encoded, or null if the stream cannot be read back</returns>
		/// </summary>
		protected SftPackage Encode(Stream encodeToStream, SftEncodingOptions encodingOptions)
		{
            // Check our engine instance has been initialized
            if (!this._initialized)
                throw new InvalidOperationException("SFT encoding engine has not been intialized properly");

            // Basic argument checks
            if (encodeToStream == null) throw new ArgumentNullException("encodeToStream", "Cannot encode to null stream");

            if (!encodeToStream.CanWrite) throw new ArgumentException("Provided stream doesn't support writing", "encodeToStream");

            if (!encodeToStream.CanSeek) throw new ArgumentException("Provided stream doesn't support seeking", "encodeToStream");

            // Differential encoding is rejected before anything is written or the start event is
            // raised.
            if ((encodingOptions & SftEncodingOptions.ENCODE_AS_DIFFERENTIAL) == SftEncodingOptions.ENCODE_AS_DIFFERENTIAL)
                throw new NotSupportedException("Encoding to differential-SFT is not yet supported");

            // Initialize defaults
            bool encodeDsftSection = false;

            PackageEncodingStart(this, null);
            _ = DateTime.Now;

            uint usedBlockSize = EncodingBlocksize;

            SftCompressionType usedCompressionFormat = EncodingCompression;

            SftFileformatVersion usedEncodingFormat = EncodingFormat;

            // Clone our package to encode, so we wont be affecting the original
            SftPackage encodePackage = _sftPackage.CreateClone();

            // Check license key
            if (!LicenseHolder.LicenseChecker.IsValid())
                throw new InvalidLicenseException("Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance.");

            // Gather information about the original package stream
            long originalStreamLength = 0;
            ulong originalLaunchDataSize = 0;

            try
            {
                // A package without an open stream or filesystem leaves both values at 0. The
                // exception is swallowed on purpose, so block collection then works from zero.
                originalStreamLength = _sftPackage.PackageHandle.BaseStream.Length;
                originalLaunchDataSize = _sftPackage.Filesystem.LaunchDataSize;
            }
            catch
            {
            }

            _ = DateTime.Now;

            #region Format changing checks

            // Check whether we'll need to reformat the package
            bool blockSizeChanged = false;
            // A changed block size makes block collection and data encoding re-split file data
            // instead of copying blocks as they stand.
            if (_sftPackage.Properties.BlockSize != usedBlockSize)
                blockSizeChanged = true;

            bool formatChanged = false;
            if (_sftPackage.FileformatVersion != usedEncodingFormat)
                formatChanged = true;

            _ = _sftPackage.Properties.Compression;

            #endregion

            // Progress percentages are per phase. ContentSerialization goes 0, 25, 50, 75, 85, 100
            // around the other phases.
            PackageEncodingProgress(this, new SftEncodingEventArgs(0, SftEncodingPhase.ContentSerialization));

            #region Serialize VirtualEnvironment to VirtualFiles

            if (usedEncodingFormat >= SftFileformatVersion.Version45)
            {
                VirtualRegistryKey managedServices, rvServices;

                // Obtain the references to keys
                if (GetVirtualServicesKeys(encodePackage, out managedServices, out rvServices))
                {
                    // Collect the names of the managed services
                    List<string> managedServicesCopy = new List<string>(managedServices.Keys.Count);

                    // Names are copied first, because removing keys while enumerating the Keys
                    // collection would invalidate the enumeration.
                    foreach (VirtualRegistryKey serviceKey in managedServices.Keys)
                        managedServicesCopy.Add(serviceKey.Name);

                    // Remove the existing service entries from both keys
                    foreach (string guidString in managedServicesCopy)
                        managedServices.RemoveKey(guidString);

                    foreach (string guidString in managedServicesCopy)
                        rvServices.RemoveKey(guidString);

                    managedServicesCopy.Clear();

                    // Encode every virtual service to the registry
                    if (encodePackage.VirtualEnvironment.VirtualServices != null)
                    {
                        if (encodePackage.VirtualEnvironment.VirtualServices.Count > 0)
                        {
                            foreach (VirtualService srv in encodePackage.VirtualEnvironment.VirtualServices)
                            {
                                EncodeVirtualServiceToRegistry(srv, managedServices, rvServices);
                            }
                        }
                    }
                }
            }

            if (encodePackage.VirtualEnvironment != null)
            {
                encodePackage.VirtualEnvironment.Format = usedEncodingFormat;
                // Key IDs are computed after the services are rewritten, so added and removed keys
                // are numbered.
                encodePackage.VirtualEnvironment.VirtualRegistry.CalculateKeyIds();

                PackageEncodingProgress(this, new SftEncodingEventArgs(0, SftEncodingPhase.VirtualEnvironmentEncoding));
                _ = DateTime.Now;

                SftPackageEncoder environmentEncoder = new SftPackageEncoder();
                environmentEncoder.Configure(encodePackage, usedEncodingFormat);

                VirtualFile sfeFile = null;
                // An existing entry with this name is cast to VirtualFile, so a directory with the
                // same name makes the cast throw InvalidCastException.
                VirtualDirectoryEntry existingSfeEntry = encodePackage.Filesystem.DirectoryRoot["osguard.cp"];

                if (existingSfeEntry != null)
                {
                    sfeFile = (VirtualFile)existingSfeEntry;
                }
                else
                {
                    // Create virtual SFE file
                    sfeFile = new VirtualFile("osguard.cp", "osguard.cp", encodePackage);
                    encodePackage.Filesystem.DirectoryRoot.Add(sfeFile);
                }

                // OS guard security is applied before the environment is serialized, so the
                // written environment reflects it.
                if (usedEncodingFormat >= SftFileformatVersion.Version46)
                    encodePackage.ApplyOsGuardSecurity();

                // Serialize virtual environment into SFE file
                VirtualFileStream vfeStream = sfeFile.GetStream();
                // Truncation keeps a shorter new environment from leaving stale bytes of the old
                // one at the end.
                vfeStream.SetLength(0);
                environmentEncoder.WriteToStream(vfeStream);
                vfeStream.Close();

                _ = DateTime.Now;
                PackageEncodingProgress(this, new SftEncodingEventArgs(100, SftEncodingPhase.VirtualEnvironmentEncoding));
            }

            #endregion

            PackageEncodingProgress(this, new SftEncodingEventArgs(25, SftEncodingPhase.ContentSerialization));
            PackageEncodingProgress(this, new SftEncodingEventArgs(0, SftEncodingPhase.HeaderEncoding));

            // Identifiers are regenerated before any header is encoded, because BMAP embeds
            // InstanceId at byte 9.
            if ((encodingOptions & SftEncodingOptions.REGENERATE_IDENTIFIERS) == SftEncodingOptions.REGENERATE_IDENTIFIERS)
                GenerateRandomKeys(encodePackage);

            // Increments the clone's filesystem version. SMFF separately increments
            // Properties.Version under the same option.
            if ((encodingOptions & SftEncodingOptions.NO_VERSION_INCREMENT) != SftEncodingOptions.NO_VERSION_INCREMENT)
                encodePackage.Filesystem.Version++;

            #region Serialize headers

            _ = DateTime.Now;

            IList<VirtualDirectoryEntry> veDirectoryEntries;
            ConstructDirectoryMapTable(encodePackage, usedEncodingFormat, out veDirectoryEntries);

            IList<byte[]> securityDescriptors;
            // This zeroes PackageDataSize and LaunchDataSize, then sums file lengths into
            // PackageDataSize. It also sets each entry's descriptor link, so it must run after the
            // entry table is built and before CIDX encoding. Passing false leaves entries without
            // security at link 0.
            BuildSecurityDescriptorTable(encodePackage, veDirectoryEntries, false, out securityDescriptors);

            _ = DateTime.Now;
            PackageEncodingProgress(this, new SftEncodingEventArgs(50, SftEncodingPhase.ContentSerialization));

            byte[] smffContents = EncodeHeaderSmff(encodePackage, encodingOptions);
            EncodeCommonHeader(SftSectionTypeIdentifier.Smff, usedEncodingFormat, smffContents);

            PackageEncodingProgress(this, new SftEncodingEventArgs(20, SftEncodingPhase.HeaderEncoding));

            byte[] propContents = EncodeHeaderProp(encodePackage, usedBlockSize, usedCompressionFormat);
            EncodeCommonHeader(SftSectionTypeIdentifier.Prop, usedEncodingFormat, propContents);

            PackageEncodingProgress(this, new SftEncodingEventArgs(40, SftEncodingPhase.HeaderEncoding));

            uint secdSize, dmapSize;
            byte[] cidxContents = EncodeHeaderCidx(encodePackage, encodingOptions, usedCompressionFormat, usedEncodingFormat,
                veDirectoryEntries, securityDescriptors, out secdSize, out dmapSize);

            EncodeCommonHeader(SftSectionTypeIdentifier.Cidx, usedEncodingFormat, cidxContents);
            // DirectorySize is the full CIDX contents length, header included, after compression.
            encodePackage.Filesystem.DirectorySize = (uint)cidxContents.Length;

            PackageEncodingProgress(this, new SftEncodingEventArgs(60, SftEncodingPhase.HeaderEncoding));
            _ = DateTime.Now;

            List<VirtualFileBlock> fileBlocks;
            Dictionary<VirtualFileBlock, VirtualFile> blockOwners;
            Dictionary<VirtualFile, SortedList<uint, VirtualFileBlock>> originalFileBlocks, indexedFileBlocks;
            ulong veSize = 0;

            CollectDataBlocks(originalStreamLength, originalLaunchDataSize, veDirectoryEntries, usedBlockSize, blockSizeChanged,
                out fileBlocks, out blockOwners, out originalFileBlocks, out indexedFileBlocks, out veSize);

            _ = DateTime.Now;

            uint bmapSize;
            uint bmapTableSize = 0;
            byte[] veBmapContents = EncodeBlockmapOffsetTable(encodePackage, veDirectoryEntries, indexedFileBlocks,
                usedCompressionFormat, usedEncodingFormat, out bmapSize, out bmapTableSize);

            EncodeCommonHeader(SftSectionTypeIdentifier.Bmap, usedEncodingFormat, veBmapContents);

            byte[] dsftContents = null;

            if (encodeDsftSection)
            {
                dsftContents = EncodeHeaderDsft(encodePackage, fileBlocks);
                EncodeCommonHeader(SftSectionTypeIdentifier.Dsft, usedEncodingFormat, dsftContents);
            }

            PackageEncodingProgress(this, new SftEncodingEventArgs(80, SftEncodingPhase.HeaderEncoding));

            byte[] contContents = new byte[0];

            if (usedEncodingFormat >= SftFileformatVersion.Version45)
            {
                contContents = EncodeContent(encodePackage, encodingOptions, usedEncodingFormat, formatChanged, AdditionalParameters);
                EncodeCommonHeader(SftSectionTypeIdentifier.Cont, usedEncodingFormat, contContents);
            }

            // The INDX section is encoded only after this offset is known, so its length enters as
            // the fixed INDX_STATIC_SIZE. The stream order is SMFF, PROP, INDX, CIDX, BMAP, CONT,
            // then data. Example: SMFF 29, PROP 100 and CIDX 500 bytes give 29 + 100 + 500 + 105 =
            // 734. The sum is taken as int before conversion.
            ulong bmapOffset = Convert.ToUInt64(smffContents.Length + propContents.Length + cidxContents.Length + INDX_STATIC_SIZE);
            // File data starts right after BMAP and CONT. Example: with bmapOffset 734, a 300 byte
            // BMAP and a 200 byte CONT give 1234. CONT is empty below format 4.5, so it adds
            // nothing there.
            ulong offsetOfFileblock1 = bmapOffset + (ulong)veBmapContents.Length + (ulong)contContents.Length;

            // LaunchDataSize was zeroed by the descriptor table build above, so the value from
            // block collection is stored here, before INDX is encoded.
            encodePackage.Filesystem.LaunchDataSize = veSize;

            byte[] indxContents = EncodeHeaderIndx(encodePackage, secdSize, dmapSize, bmapSize,
                offsetOfFileblock1, bmapOffset, encodingOptions, veDirectoryEntries, false);

            EncodeCommonHeader(SftSectionTypeIdentifier.Indx, usedEncodingFormat, indxContents);

            PackageEncodingProgress(this, new SftEncodingEventArgs(100, SftEncodingPhase.HeaderEncoding));

            #endregion

            PackageEncodingProgress(this, new SftEncodingEventArgs(75, SftEncodingPhase.ContentSerialization));

            // Without compression the offsets from block collection are final, so the headers can
            // be written before the data blocks go directly to the output stream.
            if (usedCompressionFormat == SftCompressionType.None)
            {
                // Write out the header sections
                if (encodeDsftSection)
                    encodeToStream.Write(dsftContents, 0, dsftContents.Length);

                encodeToStream.Write(smffContents, 0, smffContents.Length);
                encodeToStream.Write(propContents, 0, propContents.Length);
                encodeToStream.Write(indxContents, 0, indxContents.Length);
                encodeToStream.Write(cidxContents, 0, cidxContents.Length);
                encodeToStream.Write(veBmapContents, 0, veBmapContents.Length);

                if (usedEncodingFormat >= SftFileformatVersion.Version45)
                    encodeToStream.Write(contContents, 0, contContents.Length);
            }

            PackageEncodingProgress(this, new SftEncodingEventArgs(85, SftEncodingPhase.ContentSerialization));
            PackageEncodingProgress(this, new SftEncodingEventArgs(0, SftEncodingPhase.DatablockEncoding));

            #region Serialize data blocks

            IDictionary<VirtualFileBlock, uint> blockOffsets = null;

            // With compression, block sizes, and so their offsets, are known only after the blocks
            // are compressed. The blocks therefore go to a scratch file first, and BMAP and INDX
            // are encoded again before any header reaches the output.
            if (usedCompressionFormat != SftCompressionType.None)
            {
                // Data blocks are encoded to a scratch file first, as the headers depend on their final offsets
                string tempCompressionblocksFilename = FilesystemHelper.ScratchRoot + @"\" + Path.GetRandomFileName();
                FileStream tempCompressionblocksStream = null;

                try
                {
                    try
                    {
                        tempCompressionblocksStream = File.Open(tempCompressionblocksFilename, FileMode.Create, FileAccess.ReadWrite);

                        EncodeDataBlocks(tempCompressionblocksStream, encodePackage, usedBlockSize, usedCompressionFormat,
                            usedEncodingFormat, fileBlocks, blockOwners, originalFileBlocks, blockSizeChanged, formatChanged,
                            out blockOffsets);

                        ulong finalLaunchDataSize = 0;
                        // This has to run before BMAP is encoded again, because the block map
                        // reads each block's SftOffset, which is set here.
                        ReassignBlockOffsets(blockOffsets, blockOwners, indexedFileBlocks, out finalLaunchDataSize);

                        // Regenerate the block map with the final offsets
                        veBmapContents = EncodeBlockmapOffsetTable(encodePackage, veDirectoryEntries, indexedFileBlocks,
                            usedCompressionFormat, usedEncodingFormat, out bmapSize, out bmapTableSize);

                        EncodeCommonHeader(SftSectionTypeIdentifier.Bmap, usedEncodingFormat, veBmapContents);
                        encodePackage.Filesystem.LaunchDataSize = finalLaunchDataSize;

                        // The regenerated BMAP can differ in length, so both offsets are computed
                        // again before INDX is re-encoded with reIndex true.
                        bmapOffset = Convert.ToUInt64(smffContents.Length + propContents.Length + cidxContents.Length + INDX_STATIC_SIZE);
                        offsetOfFileblock1 = bmapOffset + (ulong)veBmapContents.Length + (ulong)contContents.Length;

                        indxContents = EncodeHeaderIndx(encodePackage, secdSize, dmapSize, bmapSize,
                            offsetOfFileblock1, bmapOffset, encodingOptions, veDirectoryEntries, true);

                        EncodeCommonHeader(SftSectionTypeIdentifier.Indx, usedEncodingFormat, indxContents);

                        // Write out the header sections
                        if (encodeDsftSection)
                            encodeToStream.Write(dsftContents, 0, dsftContents.Length);

                        encodeToStream.Write(smffContents, 0, smffContents.Length);
                        encodeToStream.Write(propContents, 0, propContents.Length);
                        encodeToStream.Write(indxContents, 0, indxContents.Length);
                        encodeToStream.Write(cidxContents, 0, cidxContents.Length);
                        encodeToStream.Write(veBmapContents, 0, veBmapContents.Length);

                        if (usedEncodingFormat >= SftFileformatVersion.Version45)
                            encodeToStream.Write(contContents, 0, contContents.Length);

                        // Append the encoded data blocks
                        tempCompressionblocksStream.Seek(0, SeekOrigin.Begin);
                        // Copies the compressed blocks behind the headers with a 10485760 byte (10
                        // MiB) buffer. The seek back to 0 is needed because the scratch stream
                        // sits at its end after writing.
                        FilesystemHelper.CopyStreamBuffered(tempCompressionblocksStream, encodeToStream, 10485760);
                    }
                    catch (Exception tempCompressionEx)
                    {
                        // Any failure in the compressed path, including I/O on the scratch file or
                        // the output, surfaces as SftEncodingException with the cause as inner
                        // exception.
                        throw new SftEncodingException("Could not complete encoding of compressed SFT file", tempCompressionEx);
                    }
                }
                finally
                {
                    if (tempCompressionblocksStream != null)
                    {
                        tempCompressionblocksStream.Close();

                        // The scratch file is deleted only when it was opened. It is closed first
                        // because an open FileStream keeps the file in use.
                        File.Delete(tempCompressionblocksFilename);
                    }
                }
            }
            else
            {
                EncodeDataBlocks(encodeToStream, encodePackage, usedBlockSize, usedCompressionFormat, usedEncodingFormat,
                    fileBlocks, blockOwners, originalFileBlocks, blockSizeChanged, formatChanged, out blockOffsets);
            }

            #endregion

            PackageEncodingProgress(this, new SftEncodingEventArgs(100, SftEncodingPhase.DatablockEncoding));
            PackageEncodingProgress(this, new SftEncodingEventArgs(100, SftEncodingPhase.ContentSerialization));

            PackageEncodingEnd(this, null);

            // A write-only stream cannot be read back, so the clone is closed and null is
            // returned.
            if (!encodeToStream.CanRead)
            {
                // The encoded package cannot be read back from a write-only stream
                encodePackage.Close();
                encodePackage = null;
            }
            else
            {
                DumpPackageContent(encodePackage, encodeToStream, veDirectoryEntries, fileBlocks, blockOwners,
                    usedBlockSize, usedCompressionFormat, usedEncodingFormat, blockOffsets);

                // Offsets are truncated to uint when stored in the properties.
                encodePackage.Properties.FirstBlockOffset = (uint)offsetOfFileblock1;
                encodePackage.Properties.BmapOffset = (uint)bmapOffset;
            }

            // Return a clone of the encoded package
            return encodePackage;
        }

        #region Directory Tables

        #region Security Descriptor Encoding

        /// <summary>
        /// Collect the distinct security descriptors of the specified virtual filesystem entries and
        /// link each entry to its descriptor
        /// </summary>
        /// <param name="package">Package to encode descriptors for</param>
        /// <param name="entries">Virtual filesystem entries to process</param>
        /// <param name="applyDefaultSecurity">Whether entries without security get the Everyone descriptor</param>
        /// <param name="descriptors">When the function operation terminates contains the encoded
        /// security descriptor entries</param>
        void BuildSecurityDescriptorTable(SftPackage package, IEnumerable<VirtualDirectoryEntry> entries,
            bool applyDefaultSecurity, out IList<byte[]> descriptors)
        {
            descriptors = new List<byte[]>();

            List<ushort> descriptorLinks = new List<ushort>();
            List<byte[]> rawDescriptors = new List<byte[]>();

            package.Filesystem.PackageDataSize = 0;
            package.Filesystem.LaunchDataSize = 0;

            ushort nextLink = 1;

            if (!LicenseHolder.LicenseChecker.IsActive())
                throw new InvalidLicenseException("Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance.");

            foreach (VirtualDirectoryEntry entry in entries)
            {
                if (entry is VirtualFile)
                {
                    VirtualFile file = (VirtualFile)entry;
                    package.Filesystem.PackageDataSize += file.Length;
                }

                if (applyDefaultSecurity && entry.Security == null)
                    entry.Security = SftConstants.SecurityDescriptors.EveryoneDescriptor;

                if (entry.Security == null)
                {
                    entry._securityDescriptorLink = 0;
                    continue;
                }

                byte[] descriptorBytes = new byte[entry.Security.BinaryLength];
                entry.Security.GetBinaryForm(descriptorBytes, 0);

                // Look for an identical descriptor that has already been encoded
                bool found = false;
                int descriptorIndex = 0;

                // rawDescriptors and descriptorLinks are always appended together, so the index of
                // a match in one is the index of its link in the other. Comparison is on the
                // unwrapped bytes, so identical ACLs share one table entry.
                foreach (byte[] existing in rawDescriptors)
                {
                    if (SftSectionDetector.ArraysEqual(existing, descriptorBytes))
                    {
                        found = true;
                        break;
                    }

                    descriptorIndex++;
                }

                if (found)
                {
                    entry._securityDescriptorLink = descriptorLinks[descriptorIndex];
                }
                else
                {
                    byte[] wrappedDescriptor = WrapSecurityDescriptor(descriptorBytes);
                    descriptors.Add(wrappedDescriptor);
                    rawDescriptors.Add(descriptorBytes);

                    entry._securityDescriptorLink = nextLink;
                    descriptorLinks.Add(nextLink);
                    // A link is a 1-based byte position in the concatenated descriptor table, and
                    // 0 is kept for entries without a descriptor. Example: wrapped descriptors of
                    // 51 and 60 bytes get links 1 and 52, and the next new one gets 112.
                    nextLink += (ushort)wrappedDescriptor.Length;
                }
            }
        }

        /// <summary>
        /// Prefix a binary security descriptor with its entry header
        /// </summary>
        /// <param name="descriptor">Binary security descriptor</param>
        /// <returns>Encoded security descriptor entry</returns>
        byte[] WrapSecurityDescriptor(byte[] descriptor)
        {
            byte[] header = new byte[SECD_HEADER_SIZE];
            header.Initialize();

            Buffer.BlockCopy(SftConstants.SecdSignature, 0, header, 0, SftConstants.SecdSignature.Length);

            int totalLength = header.Length + descriptor.Length;

            // The total length at byte 4 counts the 31 byte header. The descriptor length sits at
            // byte 27 and fills the header's last 4 bytes. Example: a 20 byte descriptor gives a
            // total of 51.
            Buffer.BlockCopy(BitConverter.GetBytes(totalLength), 0, header, 4, sizeof(Int32));
            header[8] = 1;
            Buffer.BlockCopy(BitConverter.GetBytes(descriptor.Length), 0, header, 27, sizeof(Int32));

            byte[] result = new byte[totalLength];
            Buffer.BlockCopy(header, 0, result, 0, header.Length);
            Buffer.BlockCopy(descriptor, 0, result, header.Length, descriptor.Length);

            return result;
        }

        /// <summary>
        /// Concatenate the encoded security descriptor entries into one table
        /// </summary>
        /// <param name="package">Partially encoded package to encode table for</param>
        /// <param name="fileformat">File format in which the table is encoded</param>
        /// <param name="descriptors">Encoded security descriptor entries</param>
        /// <returns>Encoded table contents</returns>
        byte[] EncodeSecurityDescriptorTable(SftPackage package, SftFileformatVersion fileformat, IList<byte[]> descriptors)
        {
            // Before 4.6, or without ACLs, a fixed payload stands in for the table, and the
            // collected descriptors are not written.
            if (fileformat < SftFileformatVersion.Version46 || !package.Security.IsAclsPresent)
                return BinaryAssets.Payload;

            int totalLength = 0;

            foreach (byte[] descriptor in descriptors)
                totalLength += descriptor.Length;

            ushort offset = 0;
            byte[] result = new byte[totalLength];

            foreach (byte[] descriptor in descriptors)
            {
                Buffer.BlockCopy(descriptor, 0, result, offset, descriptor.Length);
                // Convert.ToUInt16 throws OverflowException for a descriptor longer than 65535
                // bytes.
                offset += Convert.ToUInt16(descriptor.Length);
            }

            return result;
        }

        #endregion

        #region Directory Table Encoding

        /// <summary>
        /// Encode CIDX section from the specified partially encoded package
        /// </summary>
        /// <param name="package">Partially encoded package to encode section from</param>
        /// <param name="options">Package serialization options</param>
        /// <param name="compressionFormat">Compression algorithm used for encoding</param>
        /// <param name="fileformat">File format in which this section is encoded</param>
        /// <param name="entries">Virtual filesystem entries of the package</param>
        /// <param name="securityDescriptors">Encoded security descriptor entries</param>
        /// <param name="secdSize">When the encoding operation completes contains decompressed size of security descriptor table</param>
        /// <param name="dmapSize">When the encoding operation completes contains decompressed size of directory entry table</param>
        /// <returns>Encoded section contents</returns>
        byte[] EncodeHeaderCidx(SftPackage package, SftEncodingOptions options,
            SftCompressionType compressionFormat, SftFileformatVersion fileformat,
            ICollection<VirtualDirectoryEntry> entries, IList<byte[]> securityDescriptors,
            out uint secdSize, out uint dmapSize)
        {
            // Initialize return value
            byte[] result;

            try
            {
                byte[] stdHeader = new byte[CIDX_HEADER_SIZE];
                stdHeader.Initialize();

                // Check whether security descriptors are enforced
                if (fileformat >= SftFileformatVersion.Version46)
                    stdHeader[13] = Convert.ToByte(package.Security.IsAclsEnforced ? 1 : 0);

                if (compressionFormat != SftCompressionType.None)
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)compressionFormat), 0, stdHeader, 9, sizeof(UInt32));

                byte[] secdContents = EncodeSecurityDescriptorTable(package, fileformat, securityDescriptors);
                secdSize = (uint)secdContents.Length;

                byte[] dmapContents = EncodeDirectoryEntries(package, fileformat, entries);
                dmapSize = (uint)dmapContents.Length;

                // Compress what was encoded
                if (compressionFormat != SftCompressionType.None)
                {
                    byte[] compressedSecd = null;
                    byte[] compressedDmap = null;

                    if (!CompressionCodec.Compress(secdContents, out compressedSecd, (CompressionCodec.SftCompressionType)compressionFormat))
                        throw new SftEncodingException("Cannot compress security descriptors");

                    if (!CompressionCodec.Compress(dmapContents, out compressedDmap, (CompressionCodec.SftCompressionType)compressionFormat))
                        throw new SftEncodingException("Cannot compress directory entries descriptors");

                    secdContents = compressedSecd;
                    dmapContents = compressedDmap;
                }

                // The header stores the stored, possibly compressed, lengths, while secdSize and
                // dmapSize keep the uncompressed ones.
                Buffer.BlockCopy(BitConverter.GetBytes(secdContents.Length), 0, stdHeader, 17, sizeof(Int32));
                Buffer.BlockCopy(BitConverter.GetBytes(dmapContents.Length), 0, stdHeader, 21, sizeof(Int32));

                result = new byte[stdHeader.Length + secdContents.Length + dmapContents.Length];

                Buffer.BlockCopy(stdHeader, 0, result, 0, stdHeader.Length);
                Buffer.BlockCopy(secdContents, 0, result, stdHeader.Length, secdContents.Length);
                Buffer.BlockCopy(dmapContents, 0, result, stdHeader.Length + secdContents.Length, dmapContents.Length);
            }
            catch (Exception e)
            {
                throw new SftEncodingException("Cannot create CIDX header section", e);
            }

            return result;
        }

        /// <summary>
        /// Encode CONT section from the specified partially encoded package
        /// </summary>
        /// <param name="package">Partially encoded package to encode section from</param>
        /// <param name="options">Package serialization options</param>
        /// <param name="fileformat">Fileformat to output files against</param>
        /// <param name="formatChanged">Whether the package is re-encoded to another file format</param>
        /// <param name="additionalParameters">Additional parameters for this encoding</param>
        /// <returns>Encoded section contents</returns>
        byte[] EncodeContent(SftPackage package, SftEncodingOptions options,
            SftFileformatVersion fileformat, bool formatChanged, EncodingAdditionalParameters additionalParameters)
        {
            // Initialize return value
            byte[] serializedVersionComponents;

            // Initialize additional necessities
            if (package.VersionHistory == null)
                package.VersionHistory = new List<HistoryEntry>();

            if (!LicenseHolder.LicenseChecker.IsValid())
                throw new InvalidLicenseException("Supplied license key for Lib-V cannot be validated. Please contact Lorvevo support for assistance.");

            try
            {
                SequencerVersion sequencer = null;

                // Reuse the latest sequencer only when it suits the target file format
                if ((options & SftEncodingOptions.STRICT_SEQUENCER_HISTORY) == SftEncodingOptions.STRICT_SEQUENCER_HISTORY &&
                    package.VersionHistory.Count > 0)
                {
                    // The sequencer is read before REMOVE_PACKAGE_HISTORY clears the list, so a
                    // cleared history can still pass it to the new entry.
                    sequencer = package.VersionHistory[package.VersionHistory.Count - 1].Sequencer;

                    // The last sequencer is reused only when it matches the target format. For
                    // 4.x, sequencers 4.5 and later are dropped. For 4.5 and 4.6, any 4.y with a
                    // different minor version and anything 5 or later are dropped. Sequencers
                    // below major 4 are kept, and other formats are not filtered. Example: a 4.6
                    // sequencer with a 4.5 target becomes null.
                    switch (fileformat)
                    {
                        case SftFileformatVersion.Version4x:
                            if ((sequencer.Major == 4 && sequencer.Minor >= 5) || sequencer.Major >= 5)
                                sequencer = null;
                            break;

                        case SftFileformatVersion.Version45:
                            if ((sequencer.Major == 4 && sequencer.Minor != 5) || sequencer.Major >= 5)
                                sequencer = null;
                            break;

                        case SftFileformatVersion.Version46:
                            if ((sequencer.Major == 4 && sequencer.Minor != 6) || sequencer.Major >= 5)
                                sequencer = null;
                            break;
                    }
                }

                if ((options & SftEncodingOptions.REMOVE_PACKAGE_HISTORY) == SftEncodingOptions.REMOVE_PACKAGE_HISTORY)
                    package.VersionHistory.Clear();

                if ((options & SftEncodingOptions.NO_HISTORY_GENERATION) != SftEncodingOptions.NO_HISTORY_GENERATION)
                {
                    package.VersionHistory.Add(CreateHistoryEntry(fileformat, package.VersionHistory.Count == 0,
                        (options & SftEncodingOptions.REGENERATE_IDENTIFIERS) == SftEncodingOptions.REGENERATE_IDENTIFIERS,
                        sequencer, formatChanged, additionalParameters));

                    package.Properties.VersionId = package.VersionHistory[package.VersionHistory.Count - 1].VersionId;
                }
                else if (formatChanged && package.VersionHistory.Count > 0)
                {
                    // Without history generation, a format change only refreshes the sequencer of
                    // the newest entry. No entry is added and VersionId stays as it is.
                    HistoryEntry updatedEntry = CreateHistoryEntry(fileformat, false, false, sequencer, formatChanged, additionalParameters);
                    package.VersionHistory[package.VersionHistory.Count - 1].Sequencer = updatedEntry.Sequencer;
                }

                List<byte[]> componentCache = new List<byte[]>();
                List<Guid> versionIdCache = new List<Guid>();

                // Collect the version identifiers
                foreach (HistoryEntry historyItem in package.VersionHistory)
                {
                    Guid versionId = historyItem.VersionId;

                    // Empty version IDs are skipped, so the ID count at byte 21 can be lower than
                    // the history count at byte 25. Example: 3 entries with one empty ID give 2
                    // IDs and a 29 + 2 * 16 = 61 byte header.
                    if (!versionId.Equals(Guid.Empty))
                        versionIdCache.Add(historyItem.VersionId);
                }

                // HEADER
                byte[] result = new byte[DATA_OFFSET_CONT + versionIdCache.Count * 16];
                result.Initialize();

                Buffer.BlockCopy(
                    BitConverter.GetBytes(versionIdCache.Count), 0, result, 21, sizeof(Int32));

                Buffer.BlockCopy(
                    BitConverter.GetBytes(package.VersionHistory.Count), 0, result, 25, sizeof(Int32));

                for (int byteIndex = 0; byteIndex < versionIdCache.Count; byteIndex++)
                {
                    Guid guidToAdd = versionIdCache[byteIndex];
                    Buffer.BlockCopy(
                        guidToAdd.ToByteArray(), 0, result, DATA_OFFSET_CONT + byteIndex * 16, 16);
                }

                // Encode a content component for each history item
                int length = 0;

                if (package.VersionHistory != null)
                {
                    foreach (HistoryEntry historyItem in package.VersionHistory)
                    {
                        byte[] component = EncodeContentComponent(historyItem, fileformat);
                        length += component.Length;
                        componentCache.Add(component);
                    }
                }

                serializedVersionComponents = new byte[result.Length + length];
                Buffer.BlockCopy(result, 0, serializedVersionComponents, 0, result.Length);

                // Append all component blocks
                int offset = result.Length;

                foreach (byte[] component in componentCache)
                {
                    Buffer.BlockCopy(component, 0, serializedVersionComponents, offset, component.Length);
                    offset += component.Length;
                }
            }
            catch (Exception e)
            {
                throw new SftEncodingException("Cannot create CONT header section", e);
            }

            // Return it
            return serializedVersionComponents;
        }

        #endregion

        #region BMAP Section Encoding

        /// <summary>
        /// Encode BMAP section from the specified partially encoded package
        /// </summary>
        /// <param name="package">Partially encoded package to encode section from</param>
        /// <param name="veSequence">Enumerator sequence containing all virtual filesystem entries</param>
        /// <param name="indexedBlocks">Indexed data blocks of each virtual file</param>
        /// <param name="compressionFormat">Compression algorithm used for encoding</param>
        /// <param name="fileformat">File format in which this section is encoded</param>
        /// <param name="sectionSize">When the encoding operation completes contains actual size of decompressed section</param>
        /// <param name="offsetTableSize">When the encoding operation completes contains size of the offset table</param>
        /// <returns>Encoded section contents</returns>
        byte[] EncodeBlockmapOffsetTable(SftPackage package,
            IEnumerable<VirtualDirectoryEntry> veSequence,
            Dictionary<VirtualFile, SortedList<uint, VirtualFileBlock>> indexedBlocks,
            SftCompressionType compressionFormat, SftFileformatVersion fileformat,
            out uint sectionSize, out uint offsetTableSize)
        {
            // Initialize return value
            byte[] serialized;

            offsetTableSize = 0;

            try
            {
                byte[] bmapHeader;

                // The compressed header is 4 bytes longer. The uncompressed size goes at byte 31
                // and the compressed length at byte 35, so 35 + 4 = 39.
                if (compressionFormat == SftCompressionType.None)
                    bmapHeader = new byte[BMAP_HEADER_SIZE];
                else
                    bmapHeader = new byte[BMAP_COMPRESSED_HEADER_SIZE];

                Buffer.BlockCopy(package.Properties.InstanceId.ToByteArray(), 0, bmapHeader, 9, 16);

                if (fileformat == SftFileformatVersion.Version2xTo3x)
                {
                    if (package.Properties.BmapFormatFlag == 1)
                        package.Properties.BmapFormatFlag = 3;
                }

                // From 4.5 on, a flag above 1 is replaced by 1 without compression and 2 with
                // compression. From 5.x on, that mapping applies whatever the old flag was. In 2.x
                // to 3.x a flag of 1 becomes 3. The flag is written back to the package
                // properties.
                if (fileformat >= SftFileformatVersion.Version45 && package.Properties.BmapFormatFlag > 1)
                {
                    if (compressionFormat == SftCompressionType.None)
                        package.Properties.BmapFormatFlag = 1;
                    else
                        package.Properties.BmapFormatFlag = 2;
                }

                if (fileformat >= SftFileformatVersion.Version5x)
                {
                    if (compressionFormat == SftCompressionType.None)
                        package.Properties.BmapFormatFlag = 1;
                    else
                        package.Properties.BmapFormatFlag = 2;
                }

                Buffer.BlockCopy(BitConverter.GetBytes(package.Properties.BmapFormatFlag), 0, bmapHeader, 25, 4);

                bmapHeader[29] = package.Properties.BmapFlags;
                bmapHeader[30] = (byte)compressionFormat;

                // Encode actual table - records block offsets
                uint tableSize = 0;
                byte[] bmap = EncodeBlockmapOffsets(veSequence, indexedBlocks, out tableSize);

                // sectionSize is always the uncompressed table size, even when the stored contents
                // are compressed.
                sectionSize = (uint)bmap.Length;
                offsetTableSize = tableSize;

                if (compressionFormat == SftCompressionType.None)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(sectionSize), 0, bmapHeader, 31, 4);
                }
                else
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(sectionSize), 0, bmapHeader, 31, 4);

                    // Compress the blocks
                    byte[] compressedContents = null;

                    if (!CompressionCodec.Compress(bmap, out compressedContents, (CompressionCodec.SftCompressionType)compressionFormat))
                        throw new SftEncodingException("Cannot compress BMAP section data");

                    Buffer.BlockCopy(BitConverter.GetBytes(compressedContents.Length), 0, bmapHeader, 35, 4);
                    bmap = compressedContents;
                }

                byte[] tempHeaderBuffer = new byte[bmapHeader.Length + bmap.Length];

                Buffer.BlockCopy(bmapHeader, 0, tempHeaderBuffer, 0, bmapHeader.Length);
                Buffer.BlockCopy(bmap, 0, tempHeaderBuffer, bmapHeader.Length, bmap.Length);

                serialized = tempHeaderBuffer;
            }
            catch (Exception e)
            {
                throw new SftEncodingException("Cannot create BMAP header section", e);
            }

            return serialized;
        }

        /// <summary>
        /// Serialize raw block mapping information
        /// </summary>
        /// <param name="veSequence">A sequence of virtual filesystem entries to serialize mappings for</param>
        /// <param name="indexedBlocks">Indexed data blocks of each virtual file</param>
        /// <param name="tableSize">When the function operation terminates contains the size of the table</param>
        /// <returns>Serialized offset table</returns>
        byte[] EncodeBlockmapOffsets(IEnumerable<VirtualDirectoryEntry> veSequence,
            Dictionary<VirtualFile, SortedList<uint, VirtualFileBlock>> indexedBlocks,
            out uint tableSize)
        {
            List<byte[]> cache = new List<byte[]>();
            int size = 0;
            SortedList<uint, VirtualFileBlock> blockCache = new SortedList<uint, VirtualFileBlock>();

            // Collate required information and perform offset table encoding
            foreach (VirtualDirectoryEntry entry in veSequence)
            {
                if (entry is VirtualDirectory)
                    continue;

                VirtualFile candidate = (VirtualFile)entry;

                // Every file must be indexed, even one whose Blocks is null and that therefore
                // gets no row.
                if (!indexedBlocks.ContainsKey(candidate))
                    throw new SftEncodingException("Cannot find indexed entry for the virtual file in order to encode block offsets");

                SortedList<uint, VirtualFileBlock> indexed = indexedBlocks[candidate];

                if (candidate.Blocks == null)
                    continue;

                byte[] bytes = new byte[8 + (candidate.Blocks.Count * 4)];

                Guid vfId = candidate.Id;

                // Only the first 4 bytes of the file ID are written. Each row is 8 bytes plus 4
                // per block, so a file with 3 blocks takes 20 bytes.
                Buffer.BlockCopy(vfId.ToByteArray(), 0, bytes, 0, sizeof(UInt32));
                Buffer.BlockCopy(BitConverter.GetBytes(candidate.Blocks.Count), 0, bytes, sizeof(UInt32), sizeof(UInt32));

                blockCache.Clear();

                for (int i = 0; i < candidate.Blocks.Count; i++)
                {
                    // Sorting by original offset puts a file's block offsets in file order.
                    // SortedList.Add throws ArgumentException if two blocks of one file share an
                    // offset.
                    blockCache.Add(candidate.Blocks[i].Offset, candidate.Blocks[i]);
                }

                // Fill in offset entries
                int blockIndex = 0;

                foreach (VirtualFileBlock bi in blockCache.Values)
                {
                    if (!indexed.ContainsKey(bi.Offset))
                        throw new SftEncodingException("Cannot find indexed entry for the block offset in order to make BMAP entry");

                    uint sftOffset = indexed[bi.Offset].SftOffset;

                    Buffer.BlockCopy(
                        BitConverter.GetBytes(sftOffset), 0, bytes, 8 + (blockIndex * sizeof(UInt32)), sizeof(UInt32));

                    blockIndex++;
                }

                cache.Add(bytes);
                size += bytes.Length;
            }

            // Serialize results
            byte[] result = new byte[size];
            tableSize = (uint)size;

            int offset = 0;

            foreach (byte[] row in cache)
            {
                Buffer.BlockCopy(row, 0, result, offset, row.Length);
                offset += row.Length;
            }

            return result;
        }

        /// <summary>
        /// Attach the data blocks to their virtual files with their final offsets
        /// </summary>
        /// <param name="blockOffsets">Final offsets of the encoded data blocks</param>
        /// <param name="blockOwners">Virtual file that owns each data block</param>
        /// <param name="indexedBlocks">Indexed data blocks of each virtual file</param>
        /// <param name="launchDataSize">When the function operation terminates contains the size of launch data</param>
        void ReassignBlockOffsets(IDictionary<VirtualFileBlock, uint> blockOffsets,
            Dictionary<VirtualFileBlock, VirtualFile> blockOwners,
            Dictionary<VirtualFile, SortedList<uint, VirtualFileBlock>> indexedBlocks,
            out ulong launchDataSize)
        {
            launchDataSize = 0;

            // Every owning file starts with an empty block list. Blocks are then added in the
            // enumeration order of blockOffsets, not by file position.
            foreach (VirtualFile file in blockOwners.Values)
                file.Blocks = new List<VirtualFileBlock>();

            foreach (VirtualFileBlock block in blockOffsets.Keys)
            {
                if (!blockOwners.ContainsKey(block))
                    throw new SftEncodingException("Could not find virtual file for data block");

                VirtualFile owner = blockOwners[block];
                block.SftOffset = blockOffsets[block];
                owner.Blocks.Add(block);

                // Only blocks with FeatureBlockNum 1 count toward the launch data size.
                if (block.FeatureBlockNum == 1)
                    launchDataSize += block.Length;
            }
        }

        #endregion

        #region Encoding Utiltiies

        /// <summary>
        /// Encodes the DSFT section header
        /// </summary>
        /// <param name="package">Package required for metadata</param>
        /// <param name="fileBlocks">Data blocks of the package</param>
        /// <returns>Encoded section contents</returns>
        byte[] EncodeHeaderDsft(SftPackage package, List<VirtualFileBlock> fileBlocks)
        {
            try
            {
                byte[] stdHeader = new byte[DATA_OFFSET_SECD];
                stdHeader.Initialize();

                return stdHeader;
            }
            catch (Exception e)
            {
                throw new SftEncodingException("Cannot create DSFT header section", e);
            }
        }

        /// <summary>
        /// Read a data block from the original package stream
        /// </summary>
        /// <param name="block">Block to read</param>
        /// <param name="file">Virtual file the block belongs to</param>
        /// <param name="buffer">Buffer to read the block into</param>
        /// <returns>Number of bytes read</returns>
        int ReadBlockData(VirtualFileBlock block, VirtualFile file, byte[] buffer)
        {
            int bytesRead = 0;
            SftPackage originalPackage = ((VirtualDirectoryEntry)file).ParentPackage;

            if (originalPackage.PackageHandle == null)
                throw new SftEncodingException("Lost access to the original package stream while encoding DATA blocks");

            // Seek and Read share one position on the original stream, so they are held under
            // SyncRoot together to stop other users of the handle from moving it in between.
            lock (originalPackage.PackageHandle.SyncRoot)
            {
                // Block offsets are relative to the first data block, so FirstBlockOffset is
                // added. The buffer must hold the block length plus INTZID bytes.
                originalPackage.PackageHandle.BaseStream.Seek(
                    (long)(block.SftOffset + originalPackage.Properties.FirstBlockOffset), SeekOrigin.Begin);

                if (originalPackage.Properties.Compression == SftCompressionType.None)
                {
                    bytesRead = originalPackage.PackageHandle.BaseStream.Read(buffer, 0, (int)block.Length + INTZID);

                    if (bytesRead != (int)(block.Length + INTZID))
                        throw new SftEncodingException("Could not read expected number of bytes while copying DATA blocks from original package");
                }
                else
                {
                    // Compressed packages store blocks at their compressed length, so that many
                    // bytes plus INTZID are read. A short read throws instead of returning partial
                    // data.
                    bytesRead = originalPackage.PackageHandle.BaseStream.Read(buffer, 0, (int)block.CompressedLength + INTZID);

                    if (bytesRead != (int)block.CompressedLength + INTZID)
                        throw new SftEncodingException("Could not read expected number of bytes while copying DATA blocks from original package");
                }
            }

            return bytesRead;
        }

        /// <summary>
        /// Updates the specified SftPackageFilesystem with the current time
        /// using DateTime.UtcNow
        /// </summary>
        /// <param name="filesystem">The filesystem whose attributes need updating</param>
        /// <param name="bothTimestamps">Whether to update both the creation time and modified time
        /// with the current timestamp</param>
        protected static void UpdateFilesystemTimestamp(SftPackageFilesystem filesystem, bool bothTimestamps)
        {
            if (bothTimestamps)
                filesystem.CreationTimeUtc = DateTime.UtcNow;

            filesystem.ModicationTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the specified virtual registry key with the current time
        /// using DateTime.UtcNow
        /// </summary>
        /// <param name="key">The key whose attributes need updating</param>
        static protected void UpdateVirtualRegistryKeyTimestamp(VirtualRegistryKey key)
        {
            key.LastWritten = DateTime.UtcNow;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Gets the managed and application services keys from
        /// VE registry
        /// </summary>
        /// <param name="package">Package to gather keys for</param>
        /// <param name="managedKey">Registry key to initialize with managed services key</param>
        /// <param name="servicesKey">Registry key to initialize with application services key</param>
        /// <returns>True if all keys are found, false otherwise</returns>
        protected virtual bool GetVirtualServicesKeys(SftPackage package, out VirtualRegistryKey managedKey,
            out VirtualRegistryKey servicesKey)
        {
            // Derived encoders supply this. The base version always throws.
            throw new NotImplementedException("Encoding library missing!");
        }

        /// <summary>
        /// Encode an application service to the VE registry
        /// </summary>
        /// <param name="vService">Service to encode</param>
        /// <param name="mngServicesKey">Managed services key</param>
        /// <param name="servicesKey">Application services key</param>
        protected virtual void EncodeVirtualServiceToRegistry(VirtualService vService, VirtualRegistryKey mngServicesKey,
            VirtualRegistryKey servicesKey)
        {
            throw new NotImplementedException("Encoding library missing!");
        }
        #endregion

        #region Shared methods

        #region Common Encoding

        /// <summary>
        /// Encode INDX header to partially encoded package
        /// </summary>
        /// <param name="package">Partially encoded package to encode header to</param>
        /// <param name="secdSize">Size of security descriptor table</param>
        /// <param name="dmapSize">Size of directory entry table</param>
        /// <param name="bmapSize">Size of block map</param>
        /// <param name="fb1offset">Offset of the first file block</param>
        /// <param name="bmapOffset">Offset of the block map</param>
        /// <param name="options">Package serialization options</param>
        /// <param name="entryTable">Virtual filesystem entries of the package</param>
        /// <param name="reIndex">Whether the header is encoded again with final offsets</param>
        /// <returns>Encoded section contents</returns>
        protected virtual byte[] EncodeHeaderIndx(SftPackage package, uint secdSize, uint dmapSize, uint bmapSize,
            ulong fb1offset, ulong bmapOffset, SftEncodingOptions options, IList<VirtualDirectoryEntry> entryTable, bool reIndex)
        {
            // Derived encoders supply this. reIndex is true only on the second pass with final
            // compressed block offsets.
            throw new NotImplementedException("Encoding library missing!");
        }

        /// <summary>
        /// Encode PROP header to partially encoded package
        /// </summary>
        /// <param name="package">Partially encoded package to encode header to</param>
        /// <param name="blockSize">Block size used for encoding</param>
        /// <param name="compression">File data compression algorithm used for encoding</param>
        /// <returns>Encoded section contents</returns>
        protected virtual byte[] EncodeHeaderProp(SftPackage package, uint blockSize,
            SftCompressionType compression)
        {
            throw new NotImplementedException("Encoding library missing!");
        }

        /// <summary>
        /// Encode SMFF header to partially encoded package
        /// </summary>
        /// <param name="package">Partially encoded package to encode header to</param>
        /// <param name="options">Package serialization options</param>
        /// <returns>Encoded section contents</returns>
        byte[] EncodeHeaderSmff(SftPackage package, SftEncodingOptions options)
        {
            // Initialize return value
            byte[] result;

            try
            {
                result = new byte[SMFF_HEADER_SIZE];
                result.Initialize();

                // Properties.Version rises with the same option that raises Filesystem.Version in
                // Encode. Both counters move together per encode.
                if ((options & SftEncodingOptions.NO_VERSION_INCREMENT) != SftEncodingOptions.NO_VERSION_INCREMENT)
                    package.Properties.Version++;

                Buffer.BlockCopy(BitConverter.GetBytes(package.Properties.Version), 0, result, 9, sizeof(UInt32));

                // Convert dates to FILETIME
                if (package.Properties.CreationTimeUtc == DateTime.MinValue)
                {
                    package.Properties.CreationTimeUtc = DateTime.UtcNow;
                    package.Properties.ModicationTimeUtc = package.Properties.CreationTimeUtc;
                }
                else if ((options & SftEncodingOptions.NO_TIMESTAMP_INCREMENT) != SftEncodingOptions.NO_TIMESTAMP_INCREMENT)
                    package.Properties.ModicationTimeUtc = DateTime.UtcNow;

                // Stored as FILETIME, creation at byte 13 and modification at byte 21, after the
                // version at byte 9.
                long createTimestamp = package.Properties.CreationTimeUtc.ToFileTimeUtc();
                long modifyTimestamp = package.Properties.ModicationTimeUtc.ToFileTimeUtc();

                Buffer.BlockCopy(BitConverter.GetBytes(createTimestamp), 0, result, 13, sizeof(Int64));
                Buffer.BlockCopy(BitConverter.GetBytes(modifyTimestamp), 0, result, 21, sizeof(Int64));
            }
            catch (Exception e)
            {
                throw new SftEncodingException("Cannot create SMFF header section", e);
            }

            return result;
        }

        /// <summary>
        /// Encode section header to the partially encoded package output file
        /// </summary>
        /// <param name="sectionTid">Section type idnetifier</param>
        /// <param name="fileformat">File format to encode against</param>
        /// <param name="sectionDataToEncode">Section content data to encode</param>
        /// <param name="sizeOfSection">Decoded section content size</param>
        protected virtual void EncodeCommonHeader(SftSectionTypeIdentifier sectionTid,
            SftFileformatVersion fileformat, byte[] sectionDataToEncode, uint sizeOfSection)
        {
            throw new NotImplementedException("Encoding library missing!");
        }

        /// <summary>
        /// Encode section header to the partially encoded package output file
        /// </summary>
        /// <param name="sectionTid">Section type idnetifier</param>
        /// <param name="fileformat">File format to encode against</param>
        /// <param name="sectionDataToEncode">Section content data to encode</param>
        protected virtual void EncodeCommonHeader(SftSectionTypeIdentifier sectionTid,
            SftFileformatVersion fileformat, byte[] sectionDataToEncode)
        {
            throw new NotImplementedException("Encoding library missing!");
        }

        #endregion

        #region Core encoding methods

        /// <summary>
        /// Construct the table of virtual filesystem entries to encode
        /// </summary>
        /// <param name="package">Package to encode entries for</param>
        /// <param name="encodeAsVersion">File format to encode against</param>
        /// <param name="entryTable">When the function operation terminates contains the entries to encode</param>
        protected virtual void ConstructDirectoryMapTable(SftPackage package, SftFileformatVersion encodeAsVersion,
            out IList<VirtualDirectoryEntry> entryTable)
        {
            throw new NotImplementedException("Encoding library missing!");
        }

        #endregion
        #endregion
        #endregion

        #region Helper methods

        /// <summary>
        /// Generate new random identifiers for the package
        /// </summary>
        /// <param name="package">Package to generate GUIDs for</param>
        private void GenerateRandomKeys(SftPackage package)
        {
            // Generate some random GUIDs
            package.Properties.PackageId = Guid.NewGuid();

            // Assign some GUIDS
            if (package.VirtualEnvironment != null)
                package.VirtualEnvironment.Id = Guid.NewGuid();
            package.Properties.InstanceId = Guid.NewGuid();
        }
        #endregion

        #region Member fields

        /// <summary>
        /// The Lib-V format setting
        /// </summary>
        protected SftFileformatVersion _encodeAsSetting;

        /// <summary>
        /// The block size for the package setting
        /// </summary>
        protected UInt32 _blockSizeSetting;

        /// <summary>
        /// The compression setting
        /// </summary>
        protected SftCompressionType _compressionSetting;

        /// <summary>
        /// The associated sft package to encode to a file
        /// </summary>
        protected SftPackage _sftPackage;

        /// <summary>
        /// Initialization flag
        /// </summary>
        protected bool _initialized;
        #endregion

        #region Event handlers and data classes

        /// <summary>
        /// Raised during each step of encoding process to indicate current progress and additional
        /// data
        /// </summary>
        public event EventHandler<SftEncodingEventArgs> PackageEncodingProgress;

        /// <summary>
        /// Raised when the encoding process begins
        /// </summary>
        public event EventHandler PackageEncodingStart;

        /// <summary>
        /// Raised when the encoding process ends
        /// </summary>
        public event EventHandler PackageEncodingEnd;

        /// <summary>
        /// Data for package encoding progress event handlers to use
        /// </summary>
        public class SftEncodingEventArgs : EventArgs
        {
            /// <summary>
            /// Backing field for Percentage property
            /// </summary>
            protected readonly byte _percentage;

            /// <summary>
            /// Backing field for CurrentPhase property
            /// </summary>
            protected readonly SftEncodingPhase _phase;

            /// <summary>
            /// Gets the progress of current encoding phase in percentages (N%, 0 <= N <= 100)
            /// </summary>
            public byte Percentage
            { get { return _percentage; } }

            /// <summary>
            /// Gets the current encoding phase
            /// </summary>
            public SftEncodingPhase CurrentPhase
            { get { return _phase; } }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="percentage">The encoding progress percentage</param>
            /// <param name="phase">The encoding phase</param>
            internal SftEncodingEventArgs(byte percentage, SftEncodingPhase phase)
            {
                // Percentage is expected to lie in 0 to 100.
                _percentage = percentage;
                _phase = phase;
            }
        }
        #endregion

        private static void OnEncodingStart(object o, EventArgs e) { }
        private static void OnEncodingEnd(object o, EventArgs e) { }

        private static void OnEncodingProgress(object o, SftEncodingEventArgs e) { }

		const int DATA_OFFSET_SECD = 121;

		const int DATA_OFFSET_CONT = 29;

        const int DATA_OFFSET_SEQC = 145;

        const int DATA_IDX1_OFFSET = 157;

		const int INTZID = 45;

        const int BMAP_HEADER_SIZE = 35;

		const int BMAP_COMPRESSED_HEADER_SIZE = 39;

        const int ARCH_ID_LENGTH = 8;

        const int CIDX_HEADER_SIZE = 25;

        const int SECD_HEADER_SIZE = 31;

        const int EXTENDED_HEADER_SIZE = 92;

        protected const int INDX_STATIC_SIZE = 105;

        const int SMFF_HEADER_SIZE = 29;

        const int SECTION_HEADER_SIZE = 9;
    }
}
