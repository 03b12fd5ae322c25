/*
 * Maps qword entries to their raw bytes rather than to a number.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueActivator;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;
using System;
using VALVINEX.Common.RegistryParser.DataModel.Helpers;

namespace VALVINEX.Common.RegistryParser.DataModel.ValueActivator
{
    public class QwordValueActivator : IValueActivator
    {
        public RegistryDataType DataType { get; set; }
        public int RegVersion { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Every input is decoded with BytesFromRegHex into a RegValueBinary. Type, DataType and
        /// RegVersion are not read, so no RegValueNum is ever produced.
        /// </summary>
        public IRegistryValue ActivateRegistryValue()
        {
            return new RegValueBinary(RegValueHelper.BytesFromRegHex(this.Value));
        }
    }
}
