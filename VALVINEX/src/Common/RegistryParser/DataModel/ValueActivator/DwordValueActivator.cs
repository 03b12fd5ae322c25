/*
 * Turns the text of a dword entry into a value object. Four hex bytes, or a parseable hex number,
 * become a RegValueNum; anything else becomes a RegValueBinary.
 */
using System;
using System.Linq;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueActivator;
using VALVINEX.Common.RegistryParser.DataModel.Helpers;

namespace VALVINEX.Common.RegistryParser.DataModel.ValueActivator
{
    public class DwordValueActivator : IValueActivator
    {
        public RegistryDataType DataType { get; set; }
        public int RegVersion { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public IRegistryValue ActivateRegistryValue()
        {
            IRegistryValue retValue;
            if (this.Type.Contains("hex"))
            {
                if (RegValueHelper.BytesFromRegHex(this.Value).Length == 4)
                {
                    // BitConverter reads the four bytes in the machine's byte order, so on a
                    // little-endian machine the bytes FF 00 00 00 give 255.
                    retValue = new RegValueNum(BitConverter.ToUInt32(RegValueHelper.BytesFromRegHex(this.Value), 0));
                }
                else
                {
                    // Hex data of any length other than four bytes is kept as raw bytes.
                    retValue = new RegValueBinary(RegValueHelper.BytesFromRegHex(this.Value));
                }
            }
            else
            {
                ulong num;
                // Plain text is parsed as hex, so 000000ff gives 255, and the ulong target accepts
                // up to sixteen digits. Text that does not parse gives an empty binary value, not
                // an error.
                if (ulong.TryParse(this.Value, System.Globalization.NumberStyles.HexNumber, null, out num))
                {
                    retValue = new RegValueNum(num);
                }
                else
                {
                    retValue = new RegValueBinary(new byte[0]);
                }
            }

            return retValue;
        }
    }
}
