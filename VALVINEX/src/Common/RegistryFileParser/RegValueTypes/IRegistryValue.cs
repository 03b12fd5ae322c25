/*
 * Same value-holder contract as the Abstraction version, but typed against the RegestryNodes data
 * type enum.
 */
using VALVINEX.Common.RegistryFileParser.RegestryNodes;

namespace VALVINEX.Common.RegistryFileParser.RegValueTypes
{
    public interface IRegistryValue
    {
        string Value { get; set; }

        string RegFileString(RegistryDataType type, int regEditVersion);
    }
}
