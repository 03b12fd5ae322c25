/*
 * Exception for failed OSD file operations, carrying a message and optionally the underlying
 * cause.
 */
namespace LorveVo.LibV.Metadata.Exceptions {
    using System;

    /// <summary>
    ///   OSD file operation exception.
    /// </summary>
    public class OsdFileException : Exception {
        /// <summary>
        /// Internal: only this assembly throws it.
        /// </summary>
        internal OsdFileException(string msg, Exception inner)
          : base(msg, inner) {
        }
        internal OsdFileException(string msg)
          : base(msg) {
        }
    }
}
