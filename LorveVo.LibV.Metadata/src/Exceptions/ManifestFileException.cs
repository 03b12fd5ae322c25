/*
 * Exception for failed manifest file operations, carrying a message and optionally the underlying
 * cause.
 */
namespace LorveVo.LibV.Metadata.Exceptions {
    using System;

    /// <summary>
    ///   MSI manifest file operation exception.
    /// </summary>
    public class ManifestFileException : Exception {
        /// <summary>
        /// Internal: only this assembly throws it.
        /// </summary>
        internal ManifestFileException(string msg, Exception inner)
          : base(msg, inner) {
        }
        internal ManifestFileException(string msg)
          : base(msg) {
        }
    }
}
