/*
 * Defines two exception types for encoding failures of app extensions and of filesystem metadata.
 * Only the first has a parameterless constructor, and all constructors are internal.
 */
using System;

namespace Lorvevo.LibV.Exceptions
{
    public class AppExtensionEncodingException : Exception
    {
        internal AppExtensionEncodingException() : base() { }

        internal AppExtensionEncodingException(string message)
            : base(message)
        {
        }
    }

    public class FilesystemMetadataEncodingException : Exception
    {
        internal FilesystemMetadataEncodingException(string message)
            : base(message)
        {
        }
    }
}
