/*
 * Holds the XML-mapped settings of a shortcut: target, description, hot key, icon, working
 * directory, window style, a parameter id and a list of arguments. Inclusion is not stored here
 * but delegated to the linked .lnk file node, and defaults to Include when there is none. After
 * XML loading, PostDeserialized points each argument back to this shortcut.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using BusinessLayer.Utils.Interfaces;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    [XmlRoot("shortcut")]
    public class TShortcut : IPostDeserialize
    {
        [XmlAttribute("target")]
        public string Target { get; set; }

        [XmlAttribute("descr")]
        public string Description { get; set; }

        [XmlAttribute("hot_key")]
        public string HotKey { get; set; }

        [XmlAttribute("icon_path")]
        public string IconPath { get; set; }

        [XmlAttribute("work_dir")]
        public string WorkDir { get; set; }

        [XmlAttribute("wnd_style")]
        public ShortcutWindowStyle WindowStyle { get; set; }

        [XmlAttribute("app_param_id")]
        public string ApplicationParamId { get; set; }

        [XmlAttribute("icon_extracted")]
        public string IconExtracted { get; set; }

        [XmlElement("argument")]
        public List<TShortcutArgument> Arguments { get; set; }

        [XmlIgnore]
        public bool? Advertised { get; set; }

        /// <summary>
        /// Serializes the nullable flag as "True" or "False" and omits the attribute when it is
        /// unset; on reading, any text bool.TryParse rejects leaves Advertised null instead of
        /// failing.
        /// </summary>
        [XmlAttribute("advertised")]
        public string XmlAdvertised
        {
            get
            {
                if (!Advertised.HasValue)
                    return null;
                return Advertised.Value.ToString(CultureInfo.InvariantCulture);
            }
            set
            {
                Advertised = null;
                bool adv;
                if (bool.TryParse(value, out adv))
                    Advertised = adv;
            }
        }

        [XmlIgnore]
        public TFile LnkFile { get; set; }

        [XmlIgnore]
        public IncExcl Included
        {
            get { return LnkFile == null ? IncExcl.Include : LnkFile.Included; }
            set
            {
                // Without a linked file the assignment is ignored, and the getter keeps returning
                // Include.
                if (LnkFile != null)
                    LnkFile.Included = value;
            }
        }

        #region IPostDeserialized Members

        public void PostDeserialized()
        {
            if (Arguments != null)
                foreach (TShortcutArgument arg in Arguments)
                    arg.Shortcut = this;
        }

        #endregion
    }
}
