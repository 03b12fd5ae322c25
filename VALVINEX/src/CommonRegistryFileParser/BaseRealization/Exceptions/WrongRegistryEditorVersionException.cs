/*
 * Declares an exception type that carries no version data itself, so any detail about the mismatch
 * has to travel in the message or inner exception.
 */
using System;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Exceptions
{
    public class WrongRegistryEditorVersionException : Exception
    {
        public WrongRegistryEditorVersionException()
            : base() { }

        /// <summary>
        /// Message becomes exactly the string passed in.
        /// </summary>
        public WrongRegistryEditorVersionException(string message)
            : base(message) { }

        public WrongRegistryEditorVersionException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
