using System.Globalization;
using VALVINEX.Common.RegistryFileParser.RegestryNodes;

namespace VALVINEX.Common.RegistryFileParser.RegValueTypes
{
    /// <summary>
    /// The reg value num.
    /// </summary>
    public class RegValueNum : IRegistryValue
    {
        /// <summary>
        /// Holds the number as ulong, so one type serves both dword and wider numbers.
        /// </summary>
        private ulong val;

        public RegValueNum(ulong num)
        {
            this.val = num;
        }

        /// <summary>
        /// Gets or sets the value base on string.
        /// </summary>
        public string Value
        {
            get
            {
                return this.val.ToString(CultureInfo.InvariantCulture);
            }

            set
            {
                ulong num;
                // Unparsable or negative text silently becomes 0.
                this.val = ulong.TryParse(value, out num) ? num : 0;
            }
        }
        
        /// <summary>
        /// Returns the string representation of the value base on regedit type and version.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="regEditVersion">
        /// The reg edit version.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string RegFileString(RegistryDataType type, int regEditVersion)
        {   
            // The second test is always true. Any REG_DWORD is written as 8 hex digits, and larger
            // values print more digits.
            if (type == RegistryDataType.REG_DWORD && this.val <= ulong.MaxValue)
            {
                return "dword:" + this.val.ToString("x8");
            }

            // All other types write 8 little-endian bytes, for example "hex(b):" followed by the
            // eight bytes.
            return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(this.val);
        }

        /// <summary>
        /// Returns the string representation of the value.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString()
        {
            return this.val.ToString(CultureInfo.InvariantCulture);
        }
    }
}
