using System;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV
{
    /// <summary>
    /// Provides information about a SFT package.
    /// </summary>
    public class SftPackageProperties
    {
        /// <summary>
        /// Holds the header values of an SFT package; setters are internal so that only the reader
        /// fills them.
        /// </summary>
        private uint _version;
        private DateTime _createdAt;
        private DateTime _modifiedAt;
        private uint _bitRate;
        private uint _streamId;
        private SftCompressionType _compressionStyle;
        private uint _blockSize;
        private Guid _packageId;
        /// <summary>
        /// Nullable, so a missing version id can be told apart from a Guid that is present but
        /// zero.
        /// </summary>
        private Guid? _versionId;
        private uint _blockCount;
        private Guid _reserved1;
        private uint _reserved2;
        private byte _unknown;
        private SftCompressionType _reserved3;
        private uint _footer1;
        private uint _footer2;

        /// <summary>
        /// Gets the package version. 3 or 4.x
        /// </summary>
        public uint Version
        {
            get { return this._version; }
            internal set { this._version = value; }
        }

        /// <summary>
        /// Gets the creation time in UTC.
        /// </summary>
        public DateTime CreationTimeUtc
        {
            get { return this._createdAt; }
            internal set { this._createdAt = value; }
        }

        /// <summary>
        /// Gets the last modification time in UTC.
        /// </summary>
        public DateTime ModicationTimeUtc
        {
            get { return this._modifiedAt; }
            internal set { this._modifiedAt = value; }
        }

        /// <summary>
        /// Gets the bit rate used to compress/encrypt the stream.
        /// </summary>
        public uint BitRate
        {
            get { return this._bitRate; }
            internal set { _bitRate = value; }
        }

        /// <summary>
        /// Gets the stream id.
        /// </summary>
        public uint StreamId
        {
            get { return this._streamId; }
            internal set { this._streamId = value; }
        }

        /// <summary>
        /// Gets the fragment block compression algorithm used.
        /// </summary>
        public SftCompressionType Compression
        {
            get { return this._compressionStyle; }
            internal set { this._compressionStyle = value; }
        }

        /// <summary>
        /// Gets the block size measured in sectors. 1 sector == 256 bytes
        /// </summary>
        public uint BlockSize
        {
            // The value is stored in sectors, not bytes; with 256-byte sectors, a value of 64
            // means 16384 bytes.
            get { return this._blockSize; }
            internal set { this._blockSize = value; }
        }

        /// <summary>
        /// Gets the number of blocks.
        /// </summary>
        public uint BlockCount
        {
            get { return this._blockCount; }
            internal set { this._blockCount = value; }
        }

        /// <summary>
        /// Gets the package id.
        /// </summary>
        public Guid PackageId
        {
            get { return this._packageId; }
            internal set { this._packageId = value; }
        }

        /// <summary>
        /// Gets the version id if available, otherwise empty.
        /// </summary>
        public Guid? VersionId
        {
            get { return this._versionId; }
            internal set { this._versionId = value; }
        }

        /// <summary>
        /// The internal properties below keep further header values that callers cannot see, so the
        /// reader can keep the whole header.
        /// </summary>
        internal Guid ContentId
        {
            get { return this._reserved1; }
            set { this._reserved1 = value; }
        }

        internal uint HeaderSize
        {
            get { return this._reserved2; }
            set { this._reserved2 = value; }
        }

        internal byte Flags
        {
            get { return this._unknown; }
            set { this._unknown = value; }
        }

        internal SftCompressionType StreamCompression
        {
            get { return this._reserved3; }
            set { this._reserved3 = value; }
        }

        internal uint ExtraSize
        {
            get { return this._footer1; }
            set { this._footer1 = value; }
        }

        internal uint ExtraCount
        {
            get { return this._footer2; }
            set { this._footer2 = value; }
        }

        /// <summary>
        /// Builds a new instance field by field; whenever a field is added to this class, add it
        /// here as well or the clone will hold the type's default value.
        /// </summary>
        internal SftPackageProperties Clone()
        {
            SftPackageProperties clone;

            clone = new SftPackageProperties();
            clone._bitRate = this._bitRate;
            clone._blockSize = this._blockSize;
            clone._compressionStyle = this._compressionStyle;
            clone._createdAt = this._createdAt;
            clone._packageId = this._packageId;
            clone._modifiedAt = this._modifiedAt;
            clone._version = this._version;
            clone._streamId = this._streamId;
            // Copies the nullable value as it stands, so a missing version id stays missing in the
            // clone.
            clone._versionId = this._versionId;
            clone._footer1 = this._footer1;
            clone._footer2 = this._footer2;
            clone._reserved1 = this._reserved1;
            clone._reserved2 = this._reserved2;
            clone._unknown = this._unknown;
            clone._reserved3 = this._reserved3;
            // Reads the value through the property, which returns _blockCount.
            clone._blockCount = BlockCount;

            return clone;
        }
    }
}
