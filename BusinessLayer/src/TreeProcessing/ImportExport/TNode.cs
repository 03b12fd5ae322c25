/*
 * Abstract base for nodes of the captured file and registry trees, holding the inclusion flag,
 * state and ID that serialize as the XML attributes "incl", "si" and "id". A new node starts
 * included and marked Added, and derived classes supply Name, FullPath and ItemType.
 */
using System.Xml.Serialization;
using System;
using BusinessLayer.Utils;
using BusinessLayer.DiffModel;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    public abstract class TNode
    {

        /// <summary>
        /// Creating any node marks the diff file as changed, including nodes created while
        /// deserializing.
        /// </summary>
        protected TNode()
        {
            Included = IncExcl.Include;
            State = State.Added;

            DiffFile.IsChanged = true;
        }

        /// <summary>
        /// Several names share one value, so Folder, FilesFolder and TDirectory all equal Directory
        /// (1); converting such a value to a string may give any of its aliases.
        /// </summary>
        public enum NodeType
        {
            Undefined = 0,
            Directory = 1,
            File = 2,
            RegKey = 3,
            RegValue = 4,
            Section = 5,
            Key = 6,
            HKLMdef = 7,
            HKCUdef = 8,
            TDirectory = Directory, Folder = Directory, FilesFolder = Directory,
            TFile = File, Files = File,
            TRegKey = RegKey, RegistryKey = RegKey, Registry = RegKey,
            TRegValue = RegValue, RegistryValue = RegValue
        }
        
        #region properties

        [XmlIgnore] 
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Only derived classes can set this; the base constructor leaves it at Undefined (0).
        /// </summary>
        [XmlIgnore] 
        public NodeType ItemType { get; protected set; }

        [XmlIgnore] 
        public Boolean IsChecked { get; set; }

        private IncExcl included;
        [XmlAttribute("incl")]
        public IncExcl Included
        {
            get
            {
                return included;
            }
            set
            {
                // The diff file is flagged as changed only on a real change, but inclusion of a
                // file re-attempts INI parsing every time Include is assigned.
                if (included != value)
                {
                    DiffFile.IsChanged = true;
                    included = value;
                }
                if (included == IncExcl.Include)
                {
                    if (this is TFile)
                    {
                        TFile.TryParseIniFile(this as TFile);
                    }
                }
            }
        }

        /// <summary>
        /// A boolean view of Included that the serializer skips; assigning it goes through the
        /// Included setter, so true on a file also triggers INI parsing.
        /// </summary>
        [XmlIgnore]
        public Boolean IsIncluded
        {
            get
            {
                return Included == IncExcl.Include;
            }
            set
            {
                Included = value ? IncExcl.Include : IncExcl.Exclude;
            }
        }

        [XmlAttribute("si")]
        public State State { get; set; }

        /// <summary>
        /// Excluded from serialization here, so each derived class decides how its name is stored.
        /// </summary>
        [XmlIgnore]
        public abstract string Name { get; set; }

        [XmlAttribute("id")]
        public string ID { get; set; }

        public abstract String FullPath { get; }
        #endregion
    }
}
