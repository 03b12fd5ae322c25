using System.IO;

namespace App.SftEncoding
{
    /// <summary>
    /// Holds a stream together with an object used to synchronize access to it.
    /// </summary>
    internal sealed class LockedStream
    {
        private Stream fStream;
        /// <summary>
        /// Each instance gets its own lock object. Callers must hold a lock on SyncRoot across a
        /// whole seek-and-read sequence so other threads cannot move the position in between.
        /// </summary>
        private volatile object fSyncRoot = new object();

        /// <summary>
        /// Initialises a new instance of the <see cref="LockedStream"/> class.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public LockedStream(Stream stream)
        {
            // The stream is stored without a null check, and this class never disposes it.
            fStream = stream;
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        public Stream Stream
        {
            get { return fStream; }
        }

        /// <summary>
        /// Gets the object used to synchronize access to the stream.
        /// </summary>
        public object SyncRoot
        {
            get { return fSyncRoot; }
        }
    }
}
