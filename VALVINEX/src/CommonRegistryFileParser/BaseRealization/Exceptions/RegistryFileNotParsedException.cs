/*
 * Declares a marker exception whose three constructors mirror those of System.Exception and add no
 * state of their own.
 */
using System;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Exceptions
{
    public class RegistryFileNotParsedException : Exception
    {
        public RegistryFileNotParsedException()
            : base() { }

        public RegistryFileNotParsedException(string message)
            : base(message) { }

        /// <summary>
        /// A lower-level failure wrapped here stays available, with its stack trace, through
        /// InnerException.
        /// </summary>
        public RegistryFileNotParsedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
