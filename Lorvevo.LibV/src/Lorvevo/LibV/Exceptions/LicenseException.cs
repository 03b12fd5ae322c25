/*
 * Exception type raised with a plain message, which only code in the same assembly can construct.
 */
using System;

namespace Lorvevo.LibV.Exceptions
{
    public class LicenseException : Exception
    {
        internal static char[] TrimChars;

        internal LicenseException(string message)
            : base(message)
        {
           
        }
    }
}
