using System;

namespace Lorvevo.LibV.Exceptions
{
    /// <summary>
    /// Exception thrown if the package manifest could not be decoded
    /// </summary>
    public class AppxManifestDecodingException : Exception
    {
        internal AppxManifestDecodingException(string message) : base(message) { }

        internal AppxManifestDecodingException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception thrown if a required manifest element is missing
    /// </summary>
    public class MissingAppxManifestElementException : AppxManifestDecodingException
    {
        internal MissingAppxManifestElementException(string elementName)
            : base(string.Format("Required manifest element {0} is missing", elementName)) { }
    }

    /// <summary>
    /// Exception thrown if a required manifest attribute is missing
    /// </summary>
    public class MissingAppxManifestAttributeException : AppxManifestDecodingException
    {
        internal MissingAppxManifestAttributeException(string attributeName)
            : base(string.Format("Required manifest attribute {0} is missing", attributeName)) { }
    }

    /// <summary>
    /// Exception thrown if a manifest element holds data that cannot be read
    /// </summary>
    public class InvalidAppxManifestElementDataException : AppxManifestDecodingException
    {
        internal InvalidAppxManifestElementDataException(string elementName)
            : base(string.Format("Manifest element {0} holds invalid data", elementName)) { }

        internal InvalidAppxManifestElementDataException(string elementName, string data)
            : base(string.Format("Manifest element {0} holds invalid data '{1}'", elementName, data)) { }
    }

    /// <summary>
    /// Exception thrown if a manifest attribute holds data that cannot be read
    /// </summary>
    public class InvalidAppxManifestAttributeDataException : AppxManifestDecodingException
    {
        internal InvalidAppxManifestAttributeDataException(string attributeName)
            : base(string.Format("Manifest attribute {0} holds invalid data", attributeName)) { }

        internal InvalidAppxManifestAttributeDataException(string attributeName, string data)
            : base(string.Format("Manifest attribute {0} holds invalid data '{1}'", attributeName, data)) { }
    }

    /// <summary>
    /// Exception thrown if the block map could not be decoded
    /// </summary>
    public class BlockmapDecodingException : Exception
    {
        internal BlockmapDecodingException(string message) : base(message) { }

        internal BlockmapDecodingException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception thrown if a required block map element is missing
    /// </summary>
    public class MissingBlockmapElementException : BlockmapDecodingException
    {
        internal MissingBlockmapElementException(string elementName)
            : base(string.Format("Required block map element {0} is missing", elementName)) { }
    }
}
