/*
 * Counterpart of the Abstraction checker that takes the RegestryNodes data type and returns the
 * RegValueTypes value holder.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator
{
    public interface IRegistryValueChecker
    {
        IRegistryValue ChechRegistryValue(RegistryDataType dataType, string value, string type);

        int RegEditVersion { get; set; }
    }
}
