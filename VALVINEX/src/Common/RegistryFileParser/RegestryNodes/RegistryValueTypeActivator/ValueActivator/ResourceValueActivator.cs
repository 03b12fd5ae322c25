/*
 * Builds resource and binary values as raw bytes decoded from the value's hex text; Type,
 * RegVersion and DataType are not read.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator.ValueActivator
{
    public class ResourceValueActivator : IValueActivator
    {
        public string Value { get; set; }

        public string Type { get; set; }

        public IRegistryValue ActivateRegistryValue()
        {
            return new RegValueBinary(RegValueHelper.BytesFromRegHex(this.Value));
        }

        public int RegVersion { get; set; }

        public RegistryDataType DataType { get; set; }
    }
}
