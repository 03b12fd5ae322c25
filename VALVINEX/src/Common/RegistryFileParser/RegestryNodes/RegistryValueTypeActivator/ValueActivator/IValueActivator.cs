/*
 * Contract for every value activator: callers set the four properties, then call
 * ActivateRegistryValue to build the value.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator.ValueActivator
{
    public interface IValueActivator
    {
        string Value { get; set; }

        string Type { get; set; }

        int RegVersion { get; set; }

        RegistryDataType DataType { get; set; }

        IRegistryValue ActivateRegistryValue();
    }
}
