using System;
using System.IO;

using LorveVo.LibV.Exceptions;

namespace LorveVo.LibV.Structures
{
    /// <summary>
    /// Represents a data block, which is an array of bytes that describe the content of a virtual file (i.e. a full or
    /// partial content of a virtual file).
    /// </summary>
    public class VirtualFileBlock
    {
        /// <summary>
        /// Fields hold their zero defaults until ReadHeader or an internal setter fills them.
        /// </summary>
        private ushort fFeatureBlockNum;
        private uint fOffset;
        private uint sftOffset;
        private uint fLength;
        private uint fCompressedLength;
        private SftCompressionType fCompressionMethod;

        /// <summary>
        /// Creates a new instance of <see cref="VirtualFileBlock"/> class.
        /// </summary>
        internal VirtualFileBlock()
        {
        }

        /// <summary>
        /// Gets or sets a value that represents feature block. This value describes binding type for the 
        /// virtual file.
        /// </summary>
        /// <value>Valid values are: 0 for Base block, 1 for UserBound block and 1+ for UserFeature block</value>
        public ushort FeatureBlockNum
        {
            get { return fFeatureBlockNum; }
            set { fFeatureBlockNum = value; }
        }

        /// <summary>
        /// The offset in bytes, relative to that section's DATA segment, where this block starts.
        /// </summary>
        /// <value>
        /// Actual value
        /// </value>
        public uint Offset
        {
            get { return fOffset; }
            internal set { fOffset = value; }
        }

        /// <summary>
        /// Gets offset in bytes where this block record is stored in SFT file. Used for in-place update of content
        /// block offset in encoding. Don't have sense to other classes so it is marked as internal.
        /// </summary>
        /// <value>
        /// The sft offset.
        /// </value>
        public uint SftOffset
        {
            get { return sftOffset; }
            internal set { sftOffset = value; }
        }

        /// <summary>
        /// The length, in bytes, of the content data in this block.
        /// </summary>
        /// <value>
        /// Actual value
        /// </value>
        public uint Length
        {
            get { return fLength; }
            internal set { fLength = value; }
        }

        /// <summary>
        /// The compressed length, in bytes, of the content data in this block. Should be set to 0 if not 
        /// compressed.
        /// </summary>
        /// <value>
        /// Actual value
        /// </value>
        public uint CompressedLength
        {
            get { return fCompressedLength; }
            internal set { fCompressedLength = value; }
        }

        /// <summary>
        /// The method used to compress the data in this block
        /// </summary>
        public SftCompressionType CompressionMethod
        {
            get { return fCompressionMethod; }
            internal set { fCompressionMethod = value; }
        }

        /// <summary>
        /// Reads virtual file block info from the SFT file
        /// </summary>
        /// <param name="sftFileStream">Stream with SFT file source data</param>
        /// <param name="blockRecordOffset">Offset of block record in SFT stream</param>
        /// <returns>Operation result</returns>
        /// <exception cref="SftParsingException">In case of any errors while reading or parsing block header</exception>
        internal bool ReadHeader(Stream sftFileStream, uint blockRecordOffset)
        {
            if (sftFileStream == null)
                throw new SftParsingException("SFT file stream is not open anymore", null);

            // validate that section points to the data within the file
            if (sftOffset > sftFileStream.Length)
                throw new SftParsingException("Data block offset outside the SFT file boundaries", null);
            // The header is a fixed 45 bytes, so a record that would run past the end of the
            // stream is rejected before any seek or read.
            if (sftOffset + 45u > sftFileStream.Length)
                throw new SftParsingException("Data block outside the SFT file boundaries", null);

            // The seek is absolute and adds the record offset to the stored SFT offset. For
            // example, 100 + 20 puts the position at byte 120.
            sftFileStream.Seek(this.sftOffset + blockRecordOffset, SeekOrigin.Begin);

            byte[ ] constantHeader = new byte[ 45 ];
            // Read may return fewer bytes than asked. A short read is not retried here; the check
            // below turns it into a parsing error.
            int count = sftFileStream.Read(constantHeader, 0, constantHeader.Length);

            if (count != 45)
                throw new SftParsingException("Unexpected failure to read full data block header", null);

            // Byte 18 is cast straight to the enum, so a value with no named member is kept as is
            // rather than rejected.
            fCompressionMethod = ( SftCompressionType )constantHeader[ 18 ];
            // The fields sit at fixed header positions 35, 37, 41 and 43. BitConverter decodes
            // them in the platform byte order.
            fFeatureBlockNum = BitConverter.ToUInt16(constantHeader, 35);
            fOffset = BitConverter.ToUInt32(constantHeader, 37);
            // Length is stored in 16 bits, so the raw value can be at most 0xFFFF. A raw zero is
            // given its own meaning below.
            fLength = BitConverter.ToUInt16(constantHeader, 41);
            fCompressedLength = BitConverter.ToUInt16(constantHeader, 43);

            // A stored zero stands for a full 64 KB block. For example, raw 0 becomes 0x10000,
            // which is 65536 bytes.
            if (this.fLength == 0)
                this.fLength = 0x10000;

            // The same rule applies to the compressed length, so after ReadHeader CompressedLength
            // is never 0.
            if (this.fCompressedLength == 0)
                this.fCompressedLength = 0x10000;

            // This always returns true, because every failure is reported by throwing
            // SftParsingException instead.
            return true;
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>VirtualFileBlock instance</returns>
        internal VirtualFileBlock Clone()
        {
            // Every field is a value type, so copying them gives a clone that shares nothing with
            // this instance.
            VirtualFileBlock clone = new VirtualFileBlock();

            clone.CompressedLength = fCompressedLength;
            clone.FeatureBlockNum = fFeatureBlockNum;
            clone.Length = fLength;
            clone.Offset = fOffset;
            clone.SftOffset = sftOffset;
            clone.CompressionMethod = fCompressionMethod;

            return clone;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return String.Format(
                "Block offset = {0}, length = {1}",
                Offset,
                Length);
        }
    }
}
