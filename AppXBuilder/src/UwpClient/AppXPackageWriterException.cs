/*
 * Packaging error that the helper catch blocks let pass unchanged.
 */
using System;

namespace AppXBuilder.UwpClient
{
    public class AppXPackageWriterException : Exception
    {
        public AppXPackageWriterException(string message)
            : base(message)
        {
        }
    }
}
