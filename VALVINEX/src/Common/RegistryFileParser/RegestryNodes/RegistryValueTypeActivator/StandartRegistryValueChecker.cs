/*
 * Picks a value activator for a registry data type, hands it the raw value text, the type marker
 * and the format version, and returns the value the activator builds. Several data types share one
 * activator; for example, REG_EXPAND_SZ and REG_MULTI_SZ both go through the string activator.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;
using VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator.ValueActivator;
using System;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator
{
    public class StandartRegistryValueChecker : IRegistryValueChecker
    {
        public IRegistryValue ChechRegistryValue(RegistryDataType dataType, string value, string type)
        {
            // InitializeActivator stays selected only for a data type that no case lists, and its
            // ActivateRegistryValue throws NotImplementedException, so such a type fails at the
            // return below.
            IValueActivator activator = new InitializeActivator();

            switch (dataType)
            {
                case RegistryDataType.REG_NONE:
                case RegistryDataType.REG_BINARY:
                case RegistryDataType.REG_RESOURCE_LIST:
                case RegistryDataType.REG_FULL_RESOURCE_DESCRIPTOR:
                case RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST:
                    activator = new ResourceValueActivator();
                    break;

                case RegistryDataType.REG_DWORD:
                case RegistryDataType.REG_DWORD_BIG_ENDIAN:
                    activator = new DwordValueActivator();
                    break;

                case RegistryDataType.REG_QWORD:
                    activator = new QwordValueActivator();
                    break;

                case RegistryDataType.REG_SZ:
                case RegistryDataType.REG_EXPAND_SZ:
                case RegistryDataType.REG_LINK:
                case RegistryDataType.REG_MULTI_SZ:
                    activator = new StringValueActivator();
                    break;
            }

            activator.DataType = dataType;
            activator.RegVersion = this.RegEditVersion;
            activator.Type = type;
            activator.Value = value;
            return activator.ActivateRegistryValue();
        }

        /// <summary>
        /// Copied into each activator's RegVersion, and the string activator uses it when decoding
        /// hex text; it is 0 until set.
        /// </summary>
        public int RegEditVersion { get; set; }
    }
}
