/*
 * Models one ProgID entry for XML serialization, and builds and takes apart its default icon
 * string. Each optional flag, boolean or GUID is kept as a nullable XmlIgnore property. A
 * non-nullable Serializable twin is what XmlSerializer reads and writes, and a ShouldSerialize
 * method leaves the entry out when the nullable has no value. Object links such as
 * DefaultShellCommand and CurrentVersionProgId are not serialized; only their names are. After
 * deserialization those object properties stay null until something sets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppV.Fta {
    [XmlRoot("progID")]
    public class ProgIDModel {
        #region Properties
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlArray("shellCommands"), XmlArrayItem("shellCommand")]
        public List<ShellCommandModel> ShellCommands { get; set; }

        /// <summary>
        /// Not serialized. DefaultShellCommandName is the stored link, and nothing in this class
        /// keeps the two in step.
        /// </summary>
        [XmlIgnore]
        public ShellCommandModel DefaultShellCommand { get; set; }

        [XmlElement("defaultShellCommand")]
        public string DefaultShellCommandName { get; set; }

        [XmlIgnore]
        public uint? BrowserFlags { get; set; }

        /// <summary>
        /// The getter reports 0 when BrowserFlags is unset. The setter always makes BrowserFlags
        /// non-null. An unset value still round-trips as null, because
        /// ShouldSerializeBrowserFlagsSerializable omits the attribute.
        /// </summary>
        [XmlAttribute("browserFlags")]
        public uint BrowserFlagsSerializable {
            get {
                return BrowserFlags ?? 0;
            }

            set {
                BrowserFlags = value;
            }
        }

        /// <summary>
        /// XmlSerializer finds this method by its name. Returning false leaves browserFlags out, so
        /// an absent attribute and an explicit 0 stay distinct.
        /// </summary>
        public bool ShouldSerializeBrowserFlagsSerializable() {
            return BrowserFlags.HasValue;
        }

        [XmlIgnore]
        public uint? EditFlags { get; set; }

        [XmlAttribute("editFlags")]
        public uint EditFlagsSerializable {
            get {
                return EditFlags ?? 0;
            }

            set {
                EditFlags = value;
            }
        }

        public bool ShouldSerializeEditFlagsSerializable() {
            return EditFlags.HasValue;
        }

        [XmlElement("appUserModelId")]
        public string AppUserModelId { get; set; }

        [XmlElement("defaultIcon")]
        public string DefaultIcon { get; set; }

        [XmlIgnore]
        public Guid? ClassId { get; set; }

        /// <summary>
        /// Written as an element rather than an attribute. When ClassId is null the element is
        /// skipped instead of being written as Guid.Empty.
        /// </summary>
        [XmlElement("classId")]
        public Guid ClassIdSerializable {
            get {
                return ClassId ?? Guid.Empty;
            }

            set {
                ClassId = value;
            }
        }

        public bool ShouldSerializeClassIdSerializable() {
            return ClassId.HasValue;
        }

        /// <summary>
        /// Uses the same name-only link as DefaultShellCommand: CurrentVersionProgIdName is what
        /// gets stored.
        /// </summary>
        [XmlIgnore]
        public ProgIDModel CurrentVersionProgId { get; set; }

        [XmlElement("currentVersionProgIdName")]
        public string CurrentVersionProgIdName { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("friendlyTypeName")]
        public string FriendlyTypeName { get; set; }

        [XmlElement("infoTip")]
        public string InfoTip { get; set; }

        [XmlIgnore]
        public bool? IsInsertable { get; set; }

        [XmlAttribute("isInsertable")]
        public bool IsInsertableSerializable {
            get {
                return IsInsertable ?? false;
            }

            set {
                IsInsertable = value;
            }
        }

        public bool ShouldSerializeIsInsertableSerializable() {
            return IsInsertable.HasValue;
        }

        [XmlElement("protocol")]
        public ComStdFileEditingProtocolModel Protocol { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the quoted path at the front of DefaultIcon with the quotes removed; for
        /// example, "C:\a.ico",2 gives C:\a.ico. It returns an empty string in three cases:
        /// DefaultIcon is empty, the text before the first comma is empty, or that text is not
        /// enclosed in double quotes. A path that itself contains a comma is cut at that comma.
        /// </summary>
        public string ParseIconFilePath() {
            if(string.IsNullOrEmpty(DefaultIcon)) {
                return string.Empty;
            }

            var iconFilePath = DefaultIcon.Trim().Split(new[] { ',' }).FirstOrDefault();
            if(string.IsNullOrEmpty(iconFilePath)) {
                return string.Empty;
            }

            var iconFilePathTrimmed = iconFilePath.Trim();
            // Both ends must be quotes. Replace then removes every quote character, including any
            // inside the path.
            if(!iconFilePathTrimmed.StartsWith("\"") || !iconFilePath.Trim().EndsWith("\"")) {
                // Registry is not correct!
                return string.Empty;
            }

            return iconFilePathTrimmed.Replace("\"", String.Empty);
        }

        /// <summary>
        /// Reads the number after the comma in DefaultIcon; for example, "a.ico",-3 yields -3. It
        /// returns 0 when DefaultIcon is empty, when there is not exactly one comma, when the part
        /// after the comma is blank, or when that part is not an int.
        /// </summary>
        public int ParseIconImageIndex() {
            if(string.IsNullOrEmpty(DefaultIcon)) {
                return 0;
            }

            var parsed = DefaultIcon.Trim().Split(new[] { ',' });
            if(parsed.Count() != 2) {
                // No IconImageIndex included or value not correct
                return 0;
            }

            var imageIndexString = parsed[1].Trim();
            if(string.IsNullOrEmpty(imageIndexString)) {
                // No IconImageIndex included
                return 0;
            }

            int imageIndex;
            if(!int.TryParse(imageIndexString, out imageIndex)) {
                return 0;
            }

            return imageIndex;
        }

        /// <summary>
        /// Writes DefaultIcon in the form the two Parse methods read back: the path in quotes, a
        /// comma, then the index. For example, ("C:\a.ico", 2) gives "C:\a.ico",2. A null or empty
        /// filePath throws ArgumentNullException.
        /// </summary>
        public void CreateDefaultIcon(string filePath, int iconIndex) {
            if(string.IsNullOrEmpty(filePath)) {
                throw new ArgumentNullException("filePath");
            }

            DefaultIcon = string.Format("\"{0}\",{1}", filePath, iconIndex);
        }
        #endregion
    }
}
