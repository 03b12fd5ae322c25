/*
 * Another exception type that holds no data beyond what System.Exception already stores.
 */
using System;

namespace VALVINEX.Common.RegFileParser.Exceptions
{
    public class WrongRegistryEditorVersionException : Exception
    {
        public WrongRegistryEditorVersionException () : base () {}

        public WrongRegistryEditorVersionException (string message) : base (message) {}

        /// <summary>
        /// The inner exception is handed to the base unchanged, so callers can still reach the
        /// underlying cause.
        /// </summary>
        public WrongRegistryEditorVersionException (string message, Exception innerException) : base (message, innerException) {}
    }
}
