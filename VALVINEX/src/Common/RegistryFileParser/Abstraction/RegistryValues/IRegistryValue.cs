/*
 * Declares a value holder whose text can be rendered as registry file text for a given data type
 * and version.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues
{
    public interface IRegistryValue
    {
        string Value { get; set; }

        string RegFileString(RegistryDataType type, int regEditVersion);
    }
}
