using System;

namespace LorveVo.LibV.Exceptions
{
    /// <summary>
    /// Defines an invalid license exception.
    /// </summary>
    public class InvalidLicenseException : Exception
    {
        /// <summary>
        /// Initializes a new instance of <see cref="InvalidLicenseException"/> class.
        /// </summary>
        /// <param name="message">the exception's description message.</param>
        public InvalidLicenseException(string message)
            : base(message)
        {
        }
    }
}
