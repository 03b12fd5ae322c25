/*
 * Turns the text of a DWORD value into a number, or into raw bytes when it does not fit that form.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;
using System;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator.ValueActivator
{
    public class DwordValueActivator : IValueActivator
    {
        public string Value { get; set; }

        public string Type { get; set; }

        public int RegVersion { get; set; }

        public RegistryDataType DataType { get; set; }

        public IRegistryValue ActivateRegistryValue()
        {
            IRegistryValue regValue;
            // A type marker containing "hex" means the value is hex byte text; exactly four
            // decoded bytes become a number, and any other count is kept as binary.
            if (this.Type.Contains("hex"))
            {
                if (RegValueHelper.BytesFromRegHex(this.Value).Length == 4)
                {
                    regValue = new RegValueNum(BitConverter.ToUInt32(RegValueHelper.BytesFromRegHex(this.Value), 0));
                }
                else
                {
                    regValue = new RegValueBinary(RegValueHelper.BytesFromRegHex(this.Value));
                }
            }
            else
            {
                // Otherwise the text is read as one hexadecimal number, so "0000000a" gives 10;
                // text that is not hex gives an empty binary value instead of throwing.
                if (ulong.TryParse(this.Value, System.Globalization.NumberStyles.HexNumber, null, out ulong num))
                {
                    regValue = new RegValueNum(num);
                }
                else
                {
                    regValue = new RegValueBinary(new byte[0]);
                }
            }

            return regValue;
        }
    }
}
