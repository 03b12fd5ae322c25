/*
 * Defines four exception types for a dynamic configuration XML file that lacks a required element
 * or attribute, or holds badly formed data in one. Each type stores the element or attribute name
 * both in its message and in a read-only property. The constructors are internal, so only this
 * library creates these exceptions.
 */
using System;

namespace Lorvevo.LibV.Exceptions
{
    public class MissingDynamicConfigurationElementException : Exception
    {
        /// <summary>
        /// Set once by the constructor; the same text is appended to the base message.
        /// </summary>
        public string MissingElementName { get; private set; }

        internal MissingDynamicConfigurationElementException(string missingElement)
            : base("Dynamic configuration file does not contain required or expected XML element: " + missingElement) 
        {
            MissingElementName = missingElement;
        }        
    }

    public class InvalidDynamicConfigurationElementDataException : Exception
    {
        public string ElementName { get; private set; }

        internal InvalidDynamicConfigurationElementDataException(string element)
            : base("Dynamic configuration file does not contain expected XML element data, element: " + element)
        {
            ElementName = element;
        }
    }

    public class MissingDynamicConfigurationAttributeException : Exception
    {
        public string MissingAttributeName { get; private set; }

        internal MissingDynamicConfigurationAttributeException(string missingAttribute)
            : base("Dynamic configuration file does not contain required or expected XML attribute: " + missingAttribute)
        {
            MissingAttributeName = missingAttribute;
        }
    }

    public class InvalidDynamicConfigurationAttributeDataException : Exception
    {
        public string AttributeName { get; private set; }

        internal InvalidDynamicConfigurationAttributeDataException(string attribute)
            : base("Dynamic configuration file does not contain expected XML attribute data, attribute: " + attribute)
        {
            AttributeName = attribute;
        }
    }
}
