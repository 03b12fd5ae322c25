/*
 * Declares an exception type that derives straight from System.Exception, so handlers written for
 * IOException or its subclasses do not catch it.
 */
using System;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Exceptions
{
    public class RegistryFileNotFoundException : Exception
    {
        /// <summary>
        /// Message is left as the default text that System.Exception supplies.
        /// </summary>
        public RegistryFileNotFoundException()
            : base() { }

        public RegistryFileNotFoundException(string message)
            : base(message) { }

        public RegistryFileNotFoundException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
