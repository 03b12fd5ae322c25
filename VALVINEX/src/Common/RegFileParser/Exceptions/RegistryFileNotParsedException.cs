/*
 * Declares a plain exception deriving from System.Exception, carrying only a message and an
 * optional inner exception through three forwarding constructors.
 */
using System;

namespace VALVINEX.Common.RegFileParser.Exceptions
{
    public class RegistryFileNotParsedException : Exception
    {
        public RegistryFileNotParsedException() : base() { }

        public RegistryFileNotParsedException(string message) : base(message) { }

        public RegistryFileNotParsedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
