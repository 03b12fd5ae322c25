/*
 * Declares five exception types, each deriving directly from Exception, that separate encoding,
 * decoding and registry-saving failures by type. Every constructor is internal, so other
 * assemblies catch these types rather than construct them.
 */
using System;
namespace Lorvevo.LibV.Exceptions
{
    public class StreamMapEncodingException : Exception
    {
        /// <summary>
        /// This is the only constructor, so every StreamMapEncodingException wraps an underlying
        /// cause in InnerException.
        /// </summary>
        internal StreamMapEncodingException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    public class AppxManifestEncodingException : Exception
    {
        /// <summary>
        /// Covers failures that have no underlying exception to wrap.
        /// </summary>
        internal AppxManifestEncodingException(string message) : base(message) { }
        internal AppxManifestEncodingException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    public class EncodingException : Exception
    {
        /// <summary>
        /// With no message given, Message falls back to the base Exception default text.
        /// </summary>
        internal EncodingException() { }
        internal EncodingException(string message) : base(message) { }
        internal EncodingException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    public class DynamicConfigurationDecodingException : Exception
    {
        internal DynamicConfigurationDecodingException(string message)
            : base(message) { }
        internal DynamicConfigurationDecodingException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    public class RegistrySaveException : Exception
    {
        internal RegistrySaveException() { }
        internal RegistrySaveException(string message) : base(message) { }
        internal RegistrySaveException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
