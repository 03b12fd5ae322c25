/*
 * Declares a contract that turns a data type, raw value text and type text into an IRegistryValue,
 * with a settable version number.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.IValueChecker
{
    public interface IRegistryValueChecker
    {
        IRegistryValue ChechRegistryValue(RegistryDataType dataType, string value, string type);

        int RegEditVersion { get; set; }
    }
}
