/*
 * Presents one virtual file from a package as a readable and seekable stream, and switches it to a
 * local writable copy on the first write. In block mode, Read finds the block that holds the
 * current position by its offset in the virtual file. It reads that block's data from the shared
 * package stream, decompressing it when the block says so, and then follows the chain of blocks
 * that sit end to end. Every seek and read on the package stream happens under the owner's
 * SyncRoot, because that stream's position is shared. The first SetLength, WriteByte or Write
 * calls CopyOnWrite, which expands every block into a temporary file; from then on all operations
 * go to that local stream. Close and Dispose raise StreamClosing at most once and then release the
 * local stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using App.SftEncoding;
using LorveVo.LibV.Utility;
using LorveVo.LibV.Encoder;
using Lorvevo.LibV;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV.Structures
{
    /// <summary> 
    /// Stream over a virtual file. The data is read from the file's blocks in the package body
    /// until the file is written to, after which a local copy of the file is used instead.
    /// </summary>
	public sealed class VirtualFileStream : global::System.IO.Stream, global::System.IDisposable
    {
        /// <summary>
        /// Number of bytes at beginning of every block that are reserved for the block header
        /// that describes what is to follow
        /// </summary>
        private const int NumReservedBytes = 45;
        
        #region Internal Data Members

        /// <summary>
        /// True once SetLength, WriteByte or Write has run, and true from the start for a stream
        /// built over a local file by the second constructor.
        /// </summary>
        internal bool HasChanges
        {
            get { return m_hasChanges; }
        }

        internal string FilePath
        {
            get { return m_filename; }
        }

        #endregion

        #region Private Data Members

        /// <summary>
        /// Blocks keyed by their starting offset in the virtual file. Read finds the first block by
        /// rounding the position down to a multiple of the block size, then moves to the block
        /// whose key is Offset + Length of the current one.
        /// </summary>
        private global::System.Collections.Generic.SortedList<uint, VirtualFileBlock> m_blocks;

        /// <summary>
        /// Shared package stream; its SyncRoot is locked around every seek-and-read pair. Read
        /// throws ObjectDisposedException when this is null, and CopyOnWrite returns false.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA2213")]
        private global::App.SftEncoding.LockedStream m_owner;

        /// <summary>
        /// Sum of the lengths of the blocks passed to the constructor; it is the Length in block
        /// mode and the size given to the local copy.
        /// </summary>
        private uint m_length;

        /// <summary>
        /// Base added to a block's SftOffset, together with the reserved header bytes, to find that
        /// block's data in the package.
        /// </summary>
        private uint m_dataOffset;

        /// <summary>
        /// The underlying stream of the virtual file
        /// </summary>
        private global::System.IO.Stream m_stream;

        /// <summary>
        /// Path of the local copy, set either by the second constructor or by CopyOnWrite when it
        /// creates a temporary file.
        /// </summary>
        private string m_filename;

        private bool m_disposed;

        private uint m_blockSize;

        /// <summary>
        /// Read position in block mode. In local mode, ReadByte, ReadExternal and Seek keep it in
        /// step with m_stream so that CopyOnWrite can restore it.
        /// </summary>
        private long m_position;

        /// <summary>
        /// Set by RaiseStreamClosing so that StreamClosing fires no more than once, whether it is
        /// reached through Close or Dispose.
        /// </summary>
        private bool m_closed;

        /// <summary>
        /// Only CopyOnWrite reads this: zero there means each block is read as Length raw bytes.
        /// Read instead goes by each block's own CompressionMethod.
        /// </summary>
        private SftCompressionType m_compression;

        private string m_historyPath;

        private bool m_hasChanges;

        #endregion

        #region Construction and Finalizing

        /// <summary>
        /// Builds a block-mode stream. For example, blocks at offsets 0 and 4096 with lengths 4096
        /// and 100 give m_length 4196, stored under keys 0 and 4096.
        /// </summary>
        internal VirtualFileStream(global::App.SftEncoding.LockedStream owner, SftCompressionType compression, global::System.Collections.Generic.IEnumerable<VirtualFileBlock> blocksz, uint blockSize, uint dataOffset, string historyPathFile)
        {
            m_owner = owner;
            m_blockSize = blockSize;
            m_dataOffset = dataOffset;
            m_compression = compression;
            m_historyPath = historyPathFile;

            m_blocks = new global::System.Collections.Generic.SortedList<uint, VirtualFileBlock>();

            // We need the length and we need to link blocks
            m_length = 0;
            // A null block list leaves an empty file of length zero.
            if (blocksz != null)
            foreach ( VirtualFileBlock b in blocksz )
            {
                m_length += b.Length;
                // Only the first block seen at a given offset is kept in the list.
                if ( !m_blocks.ContainsKey(b.Offset) )
                    m_blocks.Add(b.Offset, b);
            }

            m_hasChanges = false;
            m_closed = false;
        }

        /// <summary>
        /// Builds a stream over an existing local file. No block list is created and no file is
        /// opened here; OpenForReading or OpenFileStream must be called before any read or write.
        /// </summary>
        internal VirtualFileStream(string filename, global::App.SftEncoding.LockedStream owner, SftCompressionType compression, uint blockSize, uint dataOffset, string historyPathFile)
        {
            m_filename = filename;
            m_hasChanges = true;
            m_owner = owner;
            m_blockSize = blockSize;
            m_dataOffset = dataOffset;
            m_compression = compression;
            m_historyPath = historyPathFile;
            m_closed = false;
        }

        internal void OpenForReading()
        {
            OpenFileStream(false);
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
        internal void OpenFileStream(bool forWriting)
        {
            if ( !forWriting )
                m_stream = global::System.IO.File.Open(m_filename, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read, global::System.IO.FileShare.ReadWrite);
            else
                m_stream = global::System.IO.File.Open(m_filename, global::System.IO.FileMode.Open, global::System.IO.FileAccess.ReadWrite, global::System.IO.FileShare.ReadWrite);
        }

        #endregion

        #region Stream operations

        /// <summary>
        /// Whenever an owner is set, the package stream decides the answer, even after a local copy
        /// exists.
        /// </summary>
        public override bool CanRead
        {
            get { 
                if ( m_owner != null )
					return m_owner.Stream.CanRead;
                else if ( m_stream != null )
                    return m_stream.CanRead;
                else 
                    return false;
            }
        }

        public override bool CanSeek
        {
            get {
                if ( m_owner != null )
					return m_owner.Stream.CanSeek;
                else if ( m_stream != null )
                    return m_stream.CanSeek;
                else 
                    return false;
            }
        }

        /// <summary>
        /// Reports false until a local stream exists, although Write itself would create one
        /// through copy-on-write.
        /// </summary>
        public override bool CanWrite
        {
            get {
                if ( m_stream != null )
                    return m_stream.CanWrite;
                else
                    return false;
            }
        }

        public override void Flush()
        {
            if ( m_stream != null )
                m_stream.Flush();
        }

        /// <summary>
        /// Once a local copy exists, its length wins, so SetLength and writes past the end change
        /// the reported size.
        /// </summary>
        public override long Length
        {
            get {
                if ( m_stream != null )
                    return m_stream.Length;
                else
                    return m_length;
            }
        }

        public override long Position
        {
            get
            {
                return CurrentPosition;
            }
            set
            {
                Seek(value, global::System.IO.SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// In block mode this goes through Read, which advances m_position; the local path advances
        /// it only when a byte was actually returned.
        /// </summary>
        public override int ReadByte()
        {
            int result;
            byte[] buf;

            if ( m_stream != null )
            {
                result = m_stream.ReadByte();
                if ( result != -1 )
                    m_position++;
                return result;
            }

            if ( m_position >= Length )
                return -1;

            buf = new byte[1];
            result = Read(buf, 0, 1);

            if ( result == 0 )
                return -1;

            return buf[0];
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806")]
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once a local stream exists, every read goes to it, and the block list is no longer
            // used.
            if ( m_stream != null )
                return ReadExternal(buffer, offset, count);

            VirtualFileBlock block = null;
            uint blockOffset;

            if (buffer == null)
                throw new global::System.ArgumentNullException("buffer");
            else if (offset < 0)
                throw new global::System.ArgumentNullException("offset");
            else if (count < 0)
                throw new global::System.ArgumentNullException("count");
            else if (m_owner == null)
                throw new global::System.ObjectDisposedException("VirtualFileStream", "Underlying SFT file has been closed");
            else if (offset + count > buffer.Length)
                throw new global::System.ArgumentException("The sum of offset and count is larger than the buffer length.");

            // Cant read past EOF
            if ((count + m_position) > Length)
                count = (int)(Length - m_position);

            // Reached when the position is at or past the end, or when count was zero; nothing is
            // read and the position stays where it is.
            if (count <= 0)
                return 0;

            // Rounds the position down to a block boundary. For example, block size 4096 and
            // position 5000 give 5000/4096 = 1, so the block at key 4096 is used.
            blockOffset = global::System.Convert.ToUInt32(m_position / m_blockSize) * m_blockSize;

            if (!m_blocks.ContainsKey(blockOffset))
                throw new global::System.IO.IOException("Cannot find starting block for virtual file in order to read it");

            block = m_blocks[blockOffset];

            if ( block == null )
                throw new global::System.IO.IOException("Cannot find starting block for virtual file in order to read it");
            
            // Buffers for one block. The compressed buffer is resized to each block's
            // CompressedLength, and Decompress replaces the uncompressed one with its own array.
            byte[] uncompressed = new byte[m_blockSize];
            byte[] compressed = new byte[m_blockSize];
            int totalBytesRead = 0;

            // The lock covers the whole multi-block loop, so no other user of the package can move
            // its position between a seek and the read that follows it.
            lock (m_owner.SyncRoot)
            {
                int ss, ll, cc, cs;
                cc = count;
                ss = offset;
                do
                {
                    // Skips the reserved header that comes before each block's data in the
                    // package.
                    m_owner.Stream.Seek(m_dataOffset + block.SftOffset + NumReservedBytes, global::System.IO.SeekOrigin.Begin);

                    // Method 0 means the block is stored raw, so exactly Length bytes are read
                    // into the block-sized buffer.
                    if ( block.CompressionMethod == 0 )
                    {
                        if ( block.Length > uncompressed.Length )
                            throw new global::System.IO.IOException("Block length exceeds the block size of the package");

                        // Read the block from the sft
                        m_owner.Stream.Read(uncompressed, 0, global::System.Convert.ToInt32(block.Length));
                    }
                    else
                    {                        
                        // Refuses to read more than is left in the package before the buffer is
                        // sized from CompressedLength.
                        if ( block.CompressedLength > m_owner.Stream.Length - m_owner.Stream.Position )
                            throw new global::System.IO.IOException("Block data extends past the end of the package");

                        global::System.Array.Resize<byte>(ref compressed, global::System.Convert.ToInt32(block.CompressedLength));
                     
                        m_owner.Stream.Read(compressed, 0, global::System.Convert.ToInt32(block.CompressedLength));
                        // Now uncompress it            
                        if (!global::App.SftEncoding.CompressionCodec.Decompress(compressed, out uncompressed, (global::App.SftEncoding.CompressionCodec.SftCompressionType)block.CompressionMethod))
                            throw new global::System.IO.IOException("Cannot uncompress block data");

                        // The decompressed data must hold at least the block's Length bytes,
                        // because the copy below takes data from it by Length.
                        if ( uncompressed == null || uncompressed.Length < block.Length )
                            throw new global::System.IO.IOException("Uncompressed block data is shorter than the block length");
                    }

                    // Here ll is the offset inside the block and cs is what remains of the block.
                    // For example, position 5000 in a 4096-byte block at 4096 gives ll = 904 and
                    // cs = 3192.
                    ll = global::System.Convert.ToInt32(m_position - block.Offset);
                    if ( ll < 0 || ll >= block.Length )
                        throw new global::System.IO.IOException("Block at offset = " + block.Offset + " does not contain the requested position of the virtual file");
                    cs = global::System.Convert.ToInt32(block.Length) - ll;

                    // The request reaches past this block: copy the rest of the block, advance the
                    // counters and move to the block that begins exactly where this one ends.
                    if (cs < cc)
                    {
                        // Then copy the rest of the block to the buffer
                        global::System.Buffer.BlockCopy(uncompressed, ll, buffer, ss, cs);

                        totalBytesRead += cs;
                        cc -= cs;
                        ss += cs;
                        m_position += cs;

                        if (cc > 0)
                        {
                            // Get the next one
                            if ( !m_blocks.ContainsKey(block.Offset + block.Length) )
                                throw new global::System.IO.IOException("Cannot find block at offset = " + ( block.Offset + block.Length ) + " for virtual file in order to read it");
                            block = m_blocks[block.Offset + block.Length];
                        }
                    }
                    else
                    {
                        // Then copy the data to the buffer
                        global::System.Buffer.BlockCopy(uncompressed, ll, buffer, ss, cc);

                        // The rest of the request fits in this block, so totalBytesRead reaches
                        // count and the loop ends.
                        m_position += cc;
                        totalBytesRead += cc;
                    }
                }
                while (totalBytesRead < count);
            }

            // After the early clamp to Length, this is always the clamped count.
            return totalBytesRead;
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065")]
        private int ReadExternal(byte[] buffer, int offset, int count)
        {
            // Passes the read to the local stream and adds the bytes returned to m_position.
            int err = 0;

            err = m_stream.Read(buffer, offset, count);
            m_position += err;

            return err;
        }

        /// <summary>
        /// In block mode no I/O happens; only m_position changes. A position past the end is kept,
        /// and Read then returns 0. For example, End with -10 on a 4196-byte file gives 4186.
        /// </summary>
        public override long Seek(long offset, global::System.IO.SeekOrigin origin)
        {
            if ( m_stream != null )
            {
                m_position = m_stream.Seek(offset, origin);
                return m_position;
            }

            switch (origin)
            {
                case global::System.IO.SeekOrigin.Begin:
                    {
                        // A zero or negative offset from Begin moves to 0.
                        if (offset > 0)
                        {
                            m_position = offset;
                        }
                        else
                        {   // We're going out of bounds
                            m_position = 0;
                        }
                        break;
                    }

                case global::System.IO.SeekOrigin.Current:
                    {
                        if (offset >= 0)
                        {
                             m_position += offset;
                        }
                        else
                        {
                            // A backward move from Current stops at 0 rather than going negative.
                            m_position = global::System.Math.Max(0, m_position + offset);
                        }
                        break;
                    }

                case global::System.IO.SeekOrigin.End:
                    {
                        // The offset must be negative so go out of bounds
                        // but we arent allowed to do that since it would create
                        // extra file space so go to the end instead
                        if (offset >= 0)
                        {
                            m_position = m_length;
                        }
                        else
                        {
                            m_position = m_length + offset;
                        }
                        break;
                    }
            }
            return m_position;
        }

        /// <summary>
        /// Like the two write methods, the first call expands the file into a local copy and marks
        /// the stream as changed.
        /// </summary>
        public override void SetLength(long value)
        {
            EnsureWritable();
            m_hasChanges = true;
            m_stream.SetLength(value);
        }

        public override void WriteByte(byte value)
        {
            EnsureWritable();
            m_hasChanges = true;
            m_stream.WriteByte(value);
        }

        /// <summary>
        /// Writes go at the local stream's own position, which CopyOnWrite set from m_position.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureWritable();
            m_hasChanges = true;
            m_stream.Write(buffer, offset, count);
        }
        
        /// <summary>
        /// Runs the base Stream close first, then RaiseStreamClosing fires the event and releases
        /// the local stream.
        /// </summary>
        public override void Close()
        {
            base.Close();
            RaiseStreamClosing(false);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// In recovery mode the event is skipped, but the stream is still marked closed and the
        /// local stream is still disposed. Because m_closed is set before Dispose runs, Dispose
        /// does not come back here.
        /// </summary>
        internal void RaiseStreamClosing(bool recoveryMode)
        {
            if ( !m_closed )
            {
                if ( !recoveryMode )
                {
                    if ( StreamClosing != null )
                        StreamClosing(this, new global::System.EventArgs());
                }

                m_closed = true;
            }

            if ( m_stream != null )
                Dispose();
        }

        /// <summary>
        /// If copy-on-write throws or returns false, any partly written local stream is disposed
        /// and m_stream is reset to null, so later reads use the package blocks again.
        /// </summary>
        private void EnsureWritable()
        {
            if ( m_stream == null )
                try {
                    if ( !CopyOnWrite() )
                        throw new global::System.IO.IOException("Copy-on-write cannot be performed for the virtual file in order to facilitate write access to it");
                } catch ( global::System.Exception e ) {
                    if ( m_stream != null ) { m_stream.Dispose(); m_stream = null; }
                    throw new global::System.IO.IOException("Copy-on-write cannot be performed for the virtual file in order to facilitate write access to it", e);
                }
        }

        /// <summary>
        /// Returns false when the package is unavailable or unreadable, or when no temporary file
        /// can be made. Otherwise each block is written at its virtual offset into a file presized
        /// to m_length, and the position is restored at the end.
        /// </summary>
        private bool CopyOnWrite()
        {
            if ( m_owner == null ) return false;
            if ( !m_owner.Stream.CanRead ) return false;
            if ( !FilesystemHelper.TryCreateTempFile(out m_filename, out m_stream) ) return false;

            if ( CopyOnWriteStarted != null )
                CopyOnWriteStarted(this, new global::System.EventArgs());

            // Find out and set the apparent size of the file we're about to create
            m_stream.SetLength(global::System.Convert.ToInt64(m_length));

            // Grown for blocks longer than the block size. In the compressed branch it is resized
            // to each block's CompressedLength or replaced by the decompressed array.
            byte[] encoded = new byte[m_blockSize];
            int l = 0;

            lock (m_owner.SyncRoot)
            {
                byte[] uncompressed = null;

                foreach (VirtualFileBlock block in m_blocks.Values)
                {
                    if ( block.Length > m_blockSize )
                        global::System.Array.Resize<byte>(ref encoded, global::System.Convert.ToInt32(block.Length));

                    // Seek to the position
                    m_owner.Stream.Seek(m_dataOffset + block.SftOffset + NumReservedBytes, global::System.IO.SeekOrigin.Begin);
                
                    // A package-level compression of zero reads Length raw bytes. Otherwise
                    // CompressedLength bytes are read, and each block's own method decides whether
                    // they are decompressed.
                    if ( m_compression == 0 )
                    {
                        l = m_owner.Stream.Read(encoded, 0, global::System.Convert.ToInt32(block.Length));
                    }
                    else
                    {
                        if ( block.CompressedLength > m_owner.Stream.Length - m_owner.Stream.Position )
                            throw new global::System.IO.IOException("Block data extends past the end of the package");

                        global::System.Array.Resize<byte>(ref encoded, global::System.Convert.ToInt32(block.CompressedLength));
                        l = m_owner.Stream.Read(encoded, 0, global::System.Convert.ToInt32(block.CompressedLength));                 

                        uncompressed = null;
                        if ( block.CompressionMethod != 0 )
                        {
                            if ( !global::App.SftEncoding.CompressionCodec.Decompress(encoded, out uncompressed, (global::App.SftEncoding.CompressionCodec.SftCompressionType)block.CompressionMethod) )
                                throw new global::System.IO.IOException("Cannot uncompress block data");

                            // After this, encoded refers to the decompressed array, and l is set
                            // to its full length for the write below.
                            encoded = uncompressed;
                            l = uncompressed.Length;
                        }
                    }

                    // Each block lands at its offset in the virtual file, so the order in the
                    // sorted list does not affect the result.
                    m_stream.Seek(block.Offset, global::System.IO.SeekOrigin.Begin);
                    m_stream.Write(encoded, 0, l);
                }
            }

            // Puts the local stream at the position reached in block mode, so the write that
            // triggered the copy starts there.
            m_stream.Seek(m_position, global::System.IO.SeekOrigin.Begin);

            return true;
        }

        #endregion

        /// <summary>
        /// Raised once, from RaiseStreamClosing, before the local stream is disposed; it is not
        /// raised in recovery mode.
        /// </summary>
        public event global::System.EventHandler StreamClosing;
        /// <summary>
        /// Raised after the temporary file is created and before any block is copied into it.
        /// </summary>
        internal event global::System.EventHandler CopyOnWriteStarted;
        #region Public Data Members

        /// <summary>
        /// Because the class lists IDisposable again, a using statement calls this method rather
        /// than the base Dispose. It raises StreamClosing if that has not happened yet, then
        /// releases the local stream.
        /// </summary>
        public new void Dispose()
        {
            if ( !m_closed )
                RaiseStreamClosing(false);
            DisposeInternal(true);
            global::System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// In local mode the position comes from the file stream itself rather than from
        /// m_position.
        /// </summary>
        private long CurrentPosition
        {
            get
            {
                if ( m_stream != null )
                    return m_stream.Position;
                else
                    return m_position;
            }
        }

        /// <summary>
        /// Runs its body at most once. Only the local stream is closed here; the package stream is
        /// left to its owner.
        /// </summary>
        private void DisposeInternal(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_stream != null)
                    {
                        m_stream.Close();
                        m_stream.Dispose();
                    }
                    m_stream = null;
                }
                m_disposed = true;
            }
        }

        #endregion
    }
}
