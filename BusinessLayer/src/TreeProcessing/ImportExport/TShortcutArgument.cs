/*
 * Describes one shortcut argument: its position, text, quoting and the set of application
 * parameter ids tied to it, plus non-serialized back-links to its file and shortcut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppSettings;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    [XmlRoot("argument")]
    public class TShortcutArgument : ICanHaveAppSettings
    {
        public TShortcutArgument()
        {
            ParamIDs = new HashSet<string>();
        }

        [XmlIgnore]
        public TFile File { get; set; }

        /// <summary>
        /// Stores the id set as one comma-joined attribute and omits it when the set is empty;
        /// reading splits on commas and duplicates collapse, for example "a,b,a" yields {a, b}.
        /// </summary>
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

        [XmlAttribute("pos")]
        public uint Position { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlAttribute("quotes")]
        public IntBool EnclosedInQuotes { get; set; }

        /// <summary>
        /// Boolean view of EnclosedInQuotes; setting it writes True or False to the serialized
        /// attribute.
        /// </summary>
        [XmlIgnore]
        public bool IsQuoted
        {
            get { return EnclosedInQuotes == IntBool.True; }
            set { EnclosedInQuotes = value ? IntBool.True : IntBool.False; }
        }

        [XmlIgnore]
        public TShortcut Shortcut { get; set; }
    }
}
