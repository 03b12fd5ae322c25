/*
 * Two exception types: Add in the extension subsystems throws AppExtensionException on a duplicate
 * extension. Both have only internal constructors, so other assemblies can catch them but not
 * construct them directly.
 */
using System;

namespace Lorvevo.LibV.Exceptions
{
    public class IntegrationSubsystemException : Exception
    {
        internal IntegrationSubsystemException()
        { }

        internal IntegrationSubsystemException(string message) : base(message)
        { }
    }

    public class AppExtensionException : Exception
    {
        internal AppExtensionException()
        { }

        internal AppExtensionException(string message) : base(message)
        { }
    }
}
