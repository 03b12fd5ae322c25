/*
 * Defines the base exception type for MSI database errors, with the three standard constructors
 * passing through to System.Exception.
 */
namespace MsiDataModel.Exceptions
{
    using System;

    public class MsiException : Exception
    {
        public MsiException()
            : base()
        {
        }

        public MsiException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The inner exception keeps the original failure so callers can inspect its cause.
        /// </summary>
        public MsiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
