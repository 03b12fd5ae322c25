/*
 * Exception for failed SPRJ file operations, carrying a message and optionally the underlying
 * cause.
 */
namespace LorveVo.LibV.Metadata.Exceptions {
    using System;

    /// <summary>
    ///   SPRJ file operation exception.
    /// </summary>
    public class SprjFileException : Exception {
        internal SprjFileException(string msg, Exception inner)
          : base(msg, inner) {
        }
        /// <summary>
        /// Message-only form, used for an unknown deleted object type when writing XML.
        /// </summary>
        internal SprjFileException(string msg)
          : base(msg) {
        }
    }
}
