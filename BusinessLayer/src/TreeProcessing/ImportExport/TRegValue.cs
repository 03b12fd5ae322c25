using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppSettings;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;
using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// Registry value node serialized as &lt;value&gt;. The element text (XmlValue) holds the data;
    /// with enc="1" it is the Base64 of the UTF-16 text. The "origin" child holds the data before
    /// the change. ParentKey is restored by TRegKey.PostDeserialized.
    /// </summary>
    [XmlRoot("value")]
    public class TRegValue : TNode, ICanHaveAppSettings
    {
        public TRegValue()
        {
            ParamIDs = new HashSet<string>();
            ItemType = NodeType.RegValue;
        }

        /// <summary>
        /// From a value of a parsed .reg file; the default value is named "@". Binary data of
        /// string types is turned back into text.
        /// </summary>
        public TRegValue(IRegistryEntityKeyValue parserValue) : this()
        {
            Name = string.IsNullOrEmpty(parserValue.Name) ? "@" : parserValue.Name;
            ID = parserValue.Name.ToLower();
            RegType = parserValue.RegType;
            State = parserValue.IsRemove ? State.Removed : State.Added;
            var isStringType = RegType == RegistryDataType.REG_SZ || RegType == RegistryDataType.REG_EXPAND_SZ || RegType == RegistryDataType.REG_MULTI_SZ;
            XmlValue = isStringType && parserValue.RegValue is RegValueBinary
                ? Encoding.Unicode.GetString(Convert.FromBase64String(parserValue.Text)).TrimEnd('\0')
                : parserValue.Text;
        }

        [XmlAttribute("name")]
        public override string Name { get; set; }

        [XmlAttribute("type")]
        public RegistryDataType RegType { get; set; }

        [XmlAttribute("enc")]
        public Encoded Encoded { get; set; }

        [XmlText]
        public string XmlValue { get; set; }

        [XmlElement("origin")]
        public TRegValueOrigin Origin { get; set; }

        /// <summary>
        /// "1" or "2" when the change only appended (1) or prepended (2) the "appended" text.
        /// </summary>
        [XmlAttribute("app")]
        public string AppendType { get; set; }

        [XmlElement("appended")]
        public string Appended { get; set; }

        /// <summary>
        /// The data as text: decoded when stored encoded, except binary kinds that stay Base64
        /// (empty when no text was written).
        /// </summary>
        [XmlIgnore]
        public string Text
        {
            get { return Decode(XmlValue, Encoded); }
            set
            {
                XmlValue = value;
                Encoded = Encoded.False;
            }
        }

        [XmlIgnore]
        public string OldText
        {
            get { return Origin == null ? null : Decode(Origin.Value, Origin.Encoded); }
        }

        [XmlIgnore]
        public TRegKey ParentKey { get; set; }

        public override string FullPath
        {
            get { return ParentKey == null ? Name : ParentKey.FullPath + @"\" + Name; }
        }

        [XmlAttribute("app_param_id")]
        public string ParamIDsString
        {
            get
            {
                if (ParamIDs == null || ParamIDs.Count == 0) return null;
                return String.Join(",", ParamIDs);
            }
            set
            {
                ParamIDs = string.IsNullOrEmpty(value) ? new HashSet<string>() : new HashSet<string>(value.Split(','));
            }
        }

        [XmlIgnore]
        public HashSet<string> ParamIDs { get; set; }

        /// <summary>
        /// The value as a line of a version 5 .reg file, "name"=data, or "name"=- for a removed one.
        /// </summary>
        [XmlIgnore]
        public string RegEditString
        {
            get
            {
                var name = string.IsNullOrEmpty(Name) || Name == "@" ? "@" : "\"" + Name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                if (State == State.Removed)
                {
                    return name + "=-";
                }
                var isBinary = RegType == RegistryDataType.REG_BINARY || RegType == RegistryDataType.REG_NONE;
                var value = RegValueHelper.GetValue(XmlValue ?? string.Empty, RegType, Encoded == Encoded.True || isBinary);
                return name + "=" + value.RegFileString(RegType, 5);
            }
        }

        /// <summary>
        /// Writes the value under its key in .reg syntax, like TRegKey.Export: with no ostream the
        /// file is created with its header; the writer is returned for further values.
        /// </summary>
        public StreamWriter Export(string targetfile, StreamWriter ostream = null)
        {
            var sw = ostream;
            if (sw == null)
            {
                sw = new StreamWriter(targetfile, false, Encoding.Unicode) { AutoFlush = true };
                sw.WriteLine("Windows Registry Editor Version 5.00");
            }
            sw.WriteLine();
            sw.WriteLine(@"[" + (ParentKey == null ? string.Empty : ParentKey.FullPath) + "]");
            sw.WriteLine(RegEditString);
            return sw;
        }

        private string Decode(string value, Encoded encoded)
        {
            // The builders read the binary kinds as Base64; empty data is written with no text.
            if (RegType == RegistryDataType.REG_BINARY || RegType == RegistryDataType.REG_NONE || RegType == RegistryDataType.REG_LINK
                || (RegType >= RegistryDataType.REG_RESOURCE_LIST && RegType <= RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST))
            {
                return value ?? string.Empty;
            }
            if (value == null || encoded != Encoded.True)
            {
                return value;
            }
            return Encoding.Unicode.GetString(Convert.FromBase64String(value));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Data of a changed value before the change.
    /// </summary>
    public class TRegValueOrigin
    {
        [XmlAttribute("enc")]
        public Encoded Encoded { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
