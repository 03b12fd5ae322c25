/*
 * Turns the text of a string-type entry into a RegValueString. Depending on Type, it decodes hex
 * data or unquotes a quoted string, then marks NULs and brackets for multi-string values. It
 * rewrites its own Value property along the way, so a second call works on text that has already
 * been processed.
 */
using System;
using System.Linq;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueActivator;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using System.Text.RegularExpressions;
using VALVINEX.Common.RegistryParser.DataModel.Helpers;

namespace VALVINEX.Common.RegistryParser.DataModel.ValueActivator
{
    public class StringValueActivator : IValueActivator
    {
        public RegistryDataType DataType { get; set; }
        public int RegVersion { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public IRegistryValue ActivateRegistryValue()
        {
            if (this.Type.Contains("hex"))
            {
                // Hex text is decoded with RegVersion. new char[1] holds one NUL character, so the
                // TrimEnd removes trailing NULs. A Type that is neither hex nor empty leaves Value
                // untouched.
                this.Value = RegValueHelper.StringFromRegHex(this.Value, this.RegVersion);
                this.Value = this.Value.TrimEnd(new char[1]);
            }
            else if (this.Type == string.Empty)
            {
                // For a quoted string: trim, drop one quote at each end, then turn \\ into \ and
                // \" into ". A result starting with # gets a second #, so "#x" becomes ##x.
                this.Value = Value.Trim();
                TrimQuotes();
                this.Value = this.Value.Replace(@"\\", @"\").Replace("\\\"", "\"");

                if (this.Value.StartsWith("#"))
                {
                    this.Value = "#" + this.Value;
                }
            }

            if (this.DataType == RegistryDataType.REG_MULTI_SZ)
            {
                // Brackets are escaped before NULs become "[~]", so the markers are not escaped
                // themselves. "a\0b[" becomes "a[~]b[\[]".
                this.Value = Regex.Replace(this.Value, @"(?<bracket>[\[\]])", @"[\${bracket}]").Replace("\0", "[~]");
            }


            // Null, empty and whitespace-only results all become an empty string.
            return new RegValueString(string.IsNullOrEmpty(this.Value) || string.IsNullOrWhiteSpace(this.Value) ? string.Empty : this.Value);
        }

        private void TrimQuotes()
        {
            // Each end loses at most one quote and is checked on its own, so a lone quote becomes
            // empty.
            if (this.Value.StartsWith(@"""")) this.Value = this.Value.Substring(1);
            if (this.Value.EndsWith(@"""")) this.Value = this.Value.Substring(0, this.Value.Length - 1);
        }
    }
}
