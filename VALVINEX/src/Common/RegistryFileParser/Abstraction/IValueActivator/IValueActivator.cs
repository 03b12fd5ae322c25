/*
 * Declares a contract for an object that holds a value's raw text, its type text, its data type
 * and a version, and builds an IRegistryValue from them.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using System;
using System.Xml.Serialization;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.IValueActivator
{
    public interface IValueActivator
    {
        int RegVersion { get; set; }

        string Type { get; set; }

        string Value { get; set; }

        RegistryDataType DataType { get; set; }

        IRegistryValue ActivateRegistryValue();
    }
}
