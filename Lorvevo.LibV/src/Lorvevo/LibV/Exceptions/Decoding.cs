/*
 * Declares four exception types that differ only in name, each deriving directly from Exception
 * and adding no state. Every constructor is internal, so code outside this assembly can catch
 * these types but cannot create them.
 */
using System;

namespace Lorvevo.LibV.Exceptions
{
    public class FilesystemMetadataDecodingException : Exception
    {
        internal FilesystemMetadataDecodingException(string message) : base(message) { }
        /// <summary>
        /// The wrapped exception is passed to the base constructor and becomes InnerException, so
        /// the underlying failure stays reachable.
        /// </summary>
        internal FilesystemMetadataDecodingException(string message, Exception e) : base(message, e) { }
    }

    public class StreamMapDecodingException : Exception
    {
        internal StreamMapDecodingException(string message) : base(message) { }
        internal StreamMapDecodingException(string message, Exception e) : base(message, e) { }
    }

    public class DecodingException : Exception
    {
        /// <summary>
        /// With no message, the base constructor supplies the default Exception message.
        /// </summary>
        internal DecodingException() : base() { }
        internal DecodingException(string message) : base(message) { }
        internal DecodingException(string message, Exception e) : base(message, e) { }
    }
    
    public class RegistryLoadException : Exception
    {
        internal RegistryLoadException() : base() { }
        internal RegistryLoadException(string message) : base(message) { }
        internal RegistryLoadException(string message, Exception e) : base(message, e) { }
    }
}
