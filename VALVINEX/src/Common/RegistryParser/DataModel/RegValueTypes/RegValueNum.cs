/*
 * Holds a registry number as an unsigned 64-bit value. It is serialized as an invariant-culture
 * decimal string and written to .reg files as dword or hex data.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.Helpers;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyValue;
using System.Globalization;
using System.Runtime.Serialization;

namespace VALVINEX.Common.RegistryParser.DataModel.RegValueTypes
{
    [DataContract()]
    [KnownType(typeof(CommonRegistryKeyValue))]
    public class RegValueNum : IRegistryValue
    {
        private ulong val;

        public RegValueNum(ulong num)
        {
            this.val = num;
        }

        [DataMember]
        public string Value
        {
            get
            {
                return this.val.ToString(CultureInfo.InvariantCulture);
            }

            set
            {
                ulong num;
                // Text that is not an unsigned decimal number sets the value to 0 instead of
                // throwing.
                this.val = (ulong.TryParse(value, out num)) ? num : 0;
            }
        }    

        public override string ToString()
        {
            return this.Value;
        }

        public string RegFileString(RegistryDataType type, int regEditVersion)
        {
            if (type == RegistryDataType.REG_DWORD && this.val <= ulong.MaxValue)
            {
                // The x8 format pads to at least eight hex digits, so 255 gives dword:000000ff.
                return @"dword:" + this.val.ToString("x8");
            }
            else
            {
                return @"hex("+((byte)type).ToString("x")+"):" + RegValueHelper.RegFileHex(this.val);
            }
        }
    }
}
