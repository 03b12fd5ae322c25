/*
 * Turns string-type value text into a RegValueString, decoding the hex form or unquoting the plain
 * form, and marks multi-string separators.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;
using System;
using System.Text.RegularExpressions;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator.ValueActivator
{
    public class StringValueActivator : IValueActivator
    {
        public string Value { get; set; }

        public string Type { get; set; }

        public IRegistryValue ActivateRegistryValue()
        {
            // Hex text is decoded with the format version, and trailing NUL terminators are
            // dropped so they never reach the separator step below.
            if (this.Type.Contains("hex"))
            {
                this.Value = RegValueHelper.StringFromRegHex(this.Value, this.RegVersion);
                this.Value = this.Value.TrimEnd('\0');
            }
            else if ((this.Type == string.Empty))
            {
                // A plain value loses its surrounding quotes and gets escaped backslashes and
                // quotes restored; "C:\\Temp" becomes C:\Temp.
                if (this.Value.StartsWith("\"")) this.Value = this.Value.Substring(1);
                if (this.Value.EndsWith("\"")) this.Value = this.Value.Substring(0, this.Value.Length - 1);
                this.Value = this.Value.Replace("\\\\", "\\").Replace("\\\"", "\"");
            }

            if (this.DataType == RegistryDataType.REG_MULTI_SZ)
            {
                // Literal brackets are first wrapped as [[] and []], so they cannot be mistaken
                // for the [~] that replaces each NUL; "a[1]", NUL, "b" becomes "a[[]1[]][~]b".
                this.Value = Regex.Replace(this.Value, @"(?<bracket>[\[\]])", @"[\${bracket}]");
                this.Value = this.Value.Replace("\0", "[~]");
            }

            // Text made only of whitespace is stored as an empty string.
            return new RegValueString(string.IsNullOrEmpty(this.Value) || string.IsNullOrWhiteSpace(this.Value) ? string.Empty : this.Value);
        }

        public int RegVersion { get; set; }

        public RegistryDataType DataType { get; set; }
    }
}
