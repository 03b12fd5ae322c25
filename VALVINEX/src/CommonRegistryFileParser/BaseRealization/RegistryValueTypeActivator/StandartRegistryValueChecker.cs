/*
 * Turns the raw text of a registry value into an IRegistryValue by choosing an activator from the
 * data type. The activator is given the data type, RegEditVersion, the type text and the value
 * before ActivateRegistryValue runs, so the conversion can use all four.
 */
using System;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueActivator;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueChecker;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.ValueActivator;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.RegistryValueTypeActivator
{
    public class StandartRegistryValueChecker : IRegistryValueChecker
    {
        /// <summary>
        /// Must be set before ChechRegistryValue is called, because it is copied into every
        /// activator that method creates.
        /// </summary>
        public int RegEditVersion { get; set; }

        public IRegistryValue ChechRegistryValue(RegistryDataType dataType, string value, string type)
        {
            // Stays in use for any data type the switch does not list.
            IValueActivator result = new InitializeActivator();

            switch (dataType)
            {
                // Binary-like types share one activator; for example, REG_NONE and REG_BINARY both
                // go to ResourceValueActivator.
                case RegistryDataType.REG_RESOURCE_LIST:
                case RegistryDataType.REG_NONE:
                case RegistryDataType.REG_BINARY:
                case RegistryDataType.REG_FULL_RESOURCE_DESCRIPTOR:
                case RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST:
                    result = new ResourceValueActivator();
                    break;

                // Big-endian and ordinary DWORD share one activator.
                case RegistryDataType.REG_DWORD_BIG_ENDIAN:
                case RegistryDataType.REG_DWORD:
                    result = new DwordValueActivator();
                    break;

                case RegistryDataType.REG_QWORD:
                    result = new QwordValueActivator();
                    break;

                case RegistryDataType.REG_SZ:
                case RegistryDataType.REG_EXPAND_SZ:
                case RegistryDataType.REG_LINK:
                case RegistryDataType.REG_MULTI_SZ:
                    result = new StringValueActivator();
                    break;
            }

            // All properties are assigned after the switch, so every branch gets the same inputs.
            result.DataType = dataType;
            result.RegVersion = RegEditVersion;
            result.Type = type;
            result.Value = value;

            return result.ActivateRegistryValue();
        }
    }
}
