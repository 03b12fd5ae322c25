/*
 * Extends the shared entry shape with a data type, raw file text, a parsed value object, the
 * checker that builds it, and display text.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueChecker;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity
{
    public interface IRegistryEntityKeyValue : IRegistryEntity
    {
        RegistryDataType RegType { get; set; }

        string RegFileString { get; set; }

        /// <summary>
        /// Has only a getter here, so callers can read the value but only implementers can set it.
        /// </summary>
        IRegistryValue RegValue { get; }
        
        IRegistryValueChecker ValueChecker { get; }

        string Text { get; }

        void InitializeRegValue();
    }
}
