/*
 * Defines an exception type with no members of its own; each constructor only forwards its
 * arguments to System.Exception.
 */
using System;

namespace VALVINEX.Common.RegFileParser.Exceptions
{
    public class RegistryFileNotFoundException : Exception
    {
        public RegistryFileNotFoundException() : base() {}

        public RegistryFileNotFoundException(string message) : base(message) {}

        public RegistryFileNotFoundException(string message, Exception innerException) : base(message, innerException){ }
    }
}
