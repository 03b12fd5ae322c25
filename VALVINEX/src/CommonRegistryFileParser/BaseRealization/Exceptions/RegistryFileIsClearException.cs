/*
 * Defines an exception type that adds no fields or behaviour; each constructor passes its
 * arguments unchanged to System.Exception.
 */
using System;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Exceptions
{
    public class RegistryFileIsClearException : Exception
    {
        public RegistryFileIsClearException()
            : base() { }

        public RegistryFileIsClearException(string message)
            : base(message) { }

        /// <summary>
        /// The causing exception stays reachable through InnerException, so the original failure is
        /// not lost.
        /// </summary>
        public RegistryFileIsClearException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
