/*
 * Represents one value of a registry key, built from its name and the raw text after the "=", and
 * turns that text into a typed value on demand. The constructor only stores the pieces.
 * InitializeRegValue must run before Name, Id, RegType or RegValue hold anything. It splits the
 * text into a type token and a value, and then hands them to the injected checker to build the
 * IRegistryValue. A bare "-" marks the value for removal instead.
 */
namespace VALVINEX.Common.RegistryParser.DataModel.RegistryKeyValue
{
    using System.Runtime.Serialization;
    using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
    using VALVINEX.Common.RegistryFileParser.Abstraction.IValueChecker;
    using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;
    using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
    using Helpers;
    using RegistryKeyBase;
    using RegValueTypes;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The KnownType list lets RegValue be serialized as any of the three concrete value classes.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CommonRegistryKey))]
    [KnownType(typeof(RegValueString))]
    [KnownType(typeof(RegValueNum))]
    [KnownType(typeof(RegValueBinary))]
    public class CommonRegistryKeyValue : IRegistryEntityKeyValue
    {
        /// <summary>
        /// Only the public constructor sets these; after the protected constructor they and
        /// ValueChecker are null.
        /// </summary>
        private readonly string key;
        private readonly string keyValue;

        public CommonRegistryKeyValue(string key, string keyValue, IRegistryValueChecker checker, string parent)
        {
            this.key = key;
            this.keyValue = keyValue;
            this.ValueChecker = checker;
            this.RegistryItemType = NodeType.RegValue;
            this.ParentRegistryKey = parent;
        }

        protected CommonRegistryKeyValue()
        {
        }

        public string FullPath
        {
            // With a blank parent the name stands alone; otherwise parent "HKEY_X\Soft" and name
            // "v" give "HKEY_X\Soft\v".
            get { return string.IsNullOrWhiteSpace(this.ParentRegistryKey) ? this.Name : this.ParentRegistryKey + "\\" + this.Name; }
        }
        [DataMember] public string Id { get; set; }
        [DataMember] public bool IsRemove { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string ParentRegistryKey { get; private set; }
        [DataMember] public string RegFileString { get; set; }
        [DataMember] public RegistryDataType RegType { get; set; }
        [DataMember] public IRegistryValue RegValue { get; private set; }
        [DataMember] public NodeType RegistryItemType { get; private set; }

        public string Text
        {
            get { return this.RegValue == null ? string.Empty : this.RegValue.ToString(); }
        }

        [IgnoreDataMember]
        public IRegistryValueChecker ValueChecker { get; private set; }

        public void InitializeRegValue()
        {
            // An optional "type:" prefix is split from the rest: "dword:0000000a" gives type
            // "dword" and value "0000000a", while "\"text\"" gives an empty type and keeps the
            // quotes in the value.
            Match match = RegExpHelper.ParseNameValue.Match(this.keyValue);

            // The parser hands the name over already unquoted and unescaped, with "@" (the default
            // value) already an empty name, so it is taken as it is.
            string name = this.key;
            this.Name = name;
            // Id is the lowercased name, so "Path" and "path" share the Id "path".
            this.Id = this.Name.ToLower();

            string type;
            string value;

            // A bare "hex:" or "hex(x):" has no data after the colon, so the regex, which needs at
            // least one value character, cannot split it. It is handled here as an empty value of
            // that type, for example "hex(0):" as an empty REG_NONE.
            Match empty = Regex.Match(this.keyValue.Trim(), @"^(?<type>hex(\([\da-f]+\))?):$", RegexOptions.IgnoreCase);
            if (empty.Success)
            {
                type = empty.Groups["type"].Value;
                value = string.Empty;
            }
            else
            {
                type =  match.Groups["type"].Value;
                value =match.Groups["value"].Value;
            }

            // The type is resolved before the removal check, so a removed value still gets RegType
            // REG_SZ from its empty type token.
            this.RegType = RegValueHelper.TypeFromString(type);
            // Only a bare "-" with no type marks removal; "hex:-" goes on to the checker.
            if (type == string.Empty && value == "-")
            {
                this.RegValue = new RegValueString(string.Empty);
                this.IsRemove = true;
                return;
            }

            // The checker must be set, which only the public constructor does.
            this.RegValue = this.ValueChecker.ChechRegistryValue(this.RegType, value, type);
        }       
    }
}
