using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;

    /// <summary>
    /// represents a applicable file extension on App-V
    /// </summary>
    public class FileExtension : AppVExtensionItem, IComparable<FileExtension>, IEquatable<FileExtension>, ICloneable
    {
        /// <summary>
        /// Null means the MimeAssociation attribute is omitted; it is read and written through
        /// GetAttachedData and SetMimeAssociation.
        /// </summary>
        private bool? m_mimeAssociation;

        /// <summary>
        /// Hides the base GetAttachedData, so callers typed as the base class get the base value
        /// and not this flag.
        /// </summary>
        internal new bool? GetAttachedData()
        {
            return m_mimeAssociation;
        }

        internal void SetMimeAssociation(bool? mimeAssociation)
        {
            m_mimeAssociation = mimeAssociation;
        }

        /// <summary>
        /// The name or extention of the extension i.e .txt
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// The content type of the file extension e.g application/msword
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The perceived type of the file extension i.e Document
        /// </summary>
        public string PerceivedType { get; set; }

        /// <summary>
        /// The applicable ShellNewMenu Action to be written to Classes\.{extension}\ShellNew
        /// </summary>
        public ShellNewMenuAction ShellNewAction { get; set; }

        /// <summary>
        /// The applicable ShellNew menu action to be written to HKCU\Software\Classes\{progid}\ShellNew
        /// </summary>
        public ShellNewMenuAction ProgIdShellNewAction { get; set; }

        /// <summary>
        /// The target program id i.e HKCU\Software\Classes\{progid}
        /// </summary>
        public ProgrammaticIdentifier ProgId { get; set; }

        /// <summary>
        /// The preview handler to be used for this extension
        /// </summary>
        public ComGuid PreviewHandler { get; set; }

        /// <summary>
        /// A list of programs with which to show this extensio on the "open with" menu
        /// </summary>
        public IList<ProgrammaticIdentifier> OpenWithProgIdList { get; set; }

        /// <summary>
        /// A list of program names (i.e calc.exe) to show this extension on the open with menu
        /// </summary>
        public IList<string> OpenWithList { get; set; }

        internal string GetOuterXml()
        {
            return ToXmlNode("appv").OuterXml;
        }
        
        /// <summary>
        /// The Name element is always written, even when Extension is null; the other children are
        /// written only when set.
        /// </summary>
        internal XmlNode ToXmlNode(string nsPrefix = "appv")
        {
            XmlElement newNode = GetPackage().AppendElement("FileExtension", null,
                GetPackage().GetNamespaceMap()[nsPrefix], "appv");

            if (GetAttachedData().HasValue)
            {
                // Lowered so the attribute reads "true" or "false", which the loader's
                // bool.TryParse accepts.
                GetPackage().AppendAttribute("MimeAssociation", newNode).InnerText = GetAttachedData().Value.ToString().ToLowerInvariant();
            }

            GetPackage().AppendElement("Name", newNode, null, "appv").InnerText = Extension;

            if (ProgId != null)
            {
                GetPackage().AppendElement("ProgId", newNode, null, "appv").InnerText = ProgId.Name;
            }

            if (ProgIdShellNewAction != null)
            {
                XmlNode progIdShellNewNode = this.ProgIdShellNewAction.ToXmlNode(nsPrefix, true);
                newNode.AppendChild(progIdShellNewNode);
            }

            if (OpenWithProgIdList != null && OpenWithProgIdList.Count > 0)
            {
                XmlElement openWithProgIdsNode = GetPackage().AppendElement("OpenWithProgIds", newNode, null, "appv");
                foreach (var progId in OpenWithProgIdList)
                {
                    GetPackage().AppendElement("ProgId", openWithProgIdsNode, null, "appv").InnerText = progId.Name;
                }
            }

            if (OpenWithList != null && OpenWithList.Count > 0)
            {
                XmlElement openWithListNode = GetPackage().AppendElement("OpenWithList", newNode, null, "appv");
                foreach (var openWith in OpenWithList)
                {
                    GetPackage().AppendElement("ApplicationName", openWithListNode, null, "appv").InnerText = openWith;
                }
            }

            if (!string.IsNullOrEmpty(PerceivedType))
            {
                GetPackage().AppendElement("PerceivedType", newNode, null, "appv").InnerText = PerceivedType;
            }

            if (!string.IsNullOrEmpty(ContentType))
            {
                GetPackage().AppendElement("ContentType", newNode, null, "appv").InnerText = ContentType;
            }

            if (!PreviewHandler.IsEmptyGuid)
            {
                XmlElement previewHandlerNode = GetPackage().AppendElement("PreviewHandler", newNode, null, "appv");
                GetPackage().AppendElement("ClassId", previewHandlerNode, null, "appv").InnerText = PreviewHandler.ToString();
            }

            if (this.ShellNewAction != null)
            {
                XmlNode shellNewNode = this.ShellNewAction.ToXmlNode(nsPrefix, false);
                newNode.AppendChild(shellNewNode);
            }


            return newNode;
        }

        public FileExtension(AppVPackage package)
        {
            SetPackage(package);

            // Never null after construction, so the loader can add application names without a
            // check.
            OpenWithList = new List<string>(2);
        }

        /// <summary>
        /// Loads and parses an AppVFileExtension from an XmlNode
        /// </summary>
        /// <param name="package"></param>
        /// <param name="node"></param>
        /// <param name="manager"></param>
        /// <param name="appvns"></param>
        internal FileExtension(AppVPackage package, XmlNode node, XmlNamespaceManager manager, string appvns = "appv") : this(package)
        {
            // A MimeAssociation attribute that is present but not a bool fails the load; a missing
            // one leaves the flag null.
            if (node.Exists("MimeAssociation"))
            {
                bool mimeAssociation = false;
                if (!bool.TryParse(node.GetAttributeValue("MimeAssociation", null), out mimeAssociation))
                {
                    throw new InvalidAppxManifestAttributeDataException("MimeAssociation");
                }
                SetMimeAssociation(mimeAssociation);
            }
            
            XmlNode nameNode = node.SelectSingleNode(string.Format("{0}:Name", appvns), manager);
            if (nameNode != null)
            {
                this.Extension = nameNode.InnerText;
            }
            
            // ProgId names are only collected here as strings, and ProgId and OpenWithProgIdList
            // stay unset until the attached data is resolved elsewhere.
            FileExtensionData extensionData = new FileExtensionData();
            XmlNode progIdNode = node.SelectSingleNode(string.Format("{0}:ProgId", appvns), manager);
            if (progIdNode != null)
            {
                extensionData.ProgIdName = progIdNode.InnerText;
            }

            XmlNode progIdShellNewActionNode = node.SelectSingleNode(string.Format("{0}:ProgIdShellNew",appvns), manager);
            if (progIdShellNewActionNode != null)
            {
                ProgIdShellNewAction = new ShellNewMenuAction(package, progIdShellNewActionNode, manager, appvns);
            }

            XmlNodeList openWithProgIdsNodes = node.SelectNodes(string.Format("{0}:OpenWithProgIds/{0}:ProgId", appvns), manager);
            if (openWithProgIdsNodes != null && openWithProgIdsNodes.Count > 0)
            {
                extensionData.OpenWithProgIds = new List<string>(openWithProgIdsNodes.Count);

                foreach (XmlNode openWithProgIdNode in openWithProgIdsNodes)
                {
                    var progid = openWithProgIdNode.InnerText;
                    extensionData.OpenWithProgIds.Add(progid);
                }
            }

            XmlNodeList openWithNodes = node.SelectNodes(string.Format("{0}:OpenWithList/{0}:ApplicationName",appvns), manager);
            if (openWithNodes != null && openWithNodes.Count > 0)
            {
                foreach (XmlNode openWithNode in openWithNodes)
                {
                    OpenWithList.Add(openWithNode.InnerText);
                }
            }
            
            XmlNode contentTypeNode = node.SelectSingleNode(string.Format("{0}:ContentType",appvns), manager);
            if (contentTypeNode != null)
            {
                ContentType = contentTypeNode.InnerText;
            }

            XmlNode perceivedTypeNode = node.SelectSingleNode(string.Format("{0}:PerceivedType",appvns), manager);
            if (perceivedTypeNode != null)
            {
                PerceivedType = perceivedTypeNode.InnerText;
            }

            XmlNode shellNewActionNode = node.SelectSingleNode(string.Format("{0}:ShellNew",appvns), manager);
            if (shellNewActionNode != null)
            {
                ShellNewAction = new ShellNewMenuAction(package, shellNewActionNode, manager, appvns);
            }

            XmlNode previewHandlerRootNode = node.SelectSingleNode(string.Format("{0}:PreviewHandler",appvns), manager);
            if (previewHandlerRootNode != null)
            {
                XmlNode previewHandlerNode = previewHandlerRootNode.SelectSingleNode(string.Format("{0}:ClassId",appvns), manager);
                if (previewHandlerNode != null && !string.IsNullOrEmpty(previewHandlerNode.InnerText))
                {
                    PreviewHandler = new ComGuid(previewHandlerNode.InnerText);
                }
            }
            // Data is attached only when there is something to resolve; an extension with no
            // ProgId and no open-with ids attaches nothing.
            if (extensionData.ProgIdName != null || extensionData.OpenWithProgIds != null)
            {
                SetAttachedData(extensionData);
            }
            
        }
        

        #region comparison and such

        /// <summary>
        /// Compares this value to another by extension name
        /// </summary>
        /// <param name="other">The file extension to compare to</param>
        /// <returns>Returns > 0 for greater than, 0 for egal, < 0 for less than</returns>
        int IComparable<FileExtension>.CompareTo(FileExtension other)
        {
            // Equality and ordering use only the extension name, and the comparison is case
            // sensitive, so ".TXT" and ".txt" differ.
            return string.Compare(Extension, other.Extension, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Compares this value to another by extension name
        /// </summary>
        /// <param name="other">The file extension to compare to</param>
        /// <returns>true if egal, false otherwise</returns>
        bool IEquatable<FileExtension>.Equals(FileExtension other)
        {
            return (this as IComparable<FileExtension>).CompareTo(other) == 0;
        }

        /// <summary>
        /// Performs an absolute structural comparisson between two file extensions
        /// </summary>
        /// <param name="other">the file extension to compare to</param>
        /// <returns>true if egal</returns>
        public bool EqualsExact(FileExtension other)
        {
            return CompareToExact(other) == 0;
        }

        /// <summary>
        /// Performs an absolute structural comparisson between two file extensions
        /// </summary>
        /// <param name="other">the file extension to compare to</param>
        /// <returns>Returns > 0 for greater than, 0 for egal, < 0 for less than</returns>
        public int CompareToExact(FileExtension other)
        {
            // Compares the full serialized XML, so every written field counts, including child
            // element order and case.
            return string.Compare(GetOuterXml(), other.GetOuterXml(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// For debug mostly, returns the extension name
        /// </summary>
        /// <returns>the extension name</returns>
        public override string ToString()
        {
            return Extension;
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            // Passes a null configuration, which skips the loaded configuration check.
            return Clone(null);
        }

        /// <summary>
        /// Returns an equalized clone of this file extension set.  
        /// FileExtension RTOs are deeply cloned while the corresponding ProgId and PreviewHandler guids reference
        /// equalized instances.  Duplicates are prevented in the new configuration set. 
        /// </summary>
        /// <param name="targetConfiguration">The target configuration to clone to</param>
        /// <returns>a deep clone of this file extension</returns>
        public FileExtension Clone(string targetConfiguration)
        {
            // Null or empty targetConfiguration skips this check, but it is still used below as
            // the subsystem key whenever ProgId or OpenWithProgIdList is set.
            if (!string.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
            {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }
            
            // The clone is built by serializing this extension and parsing it back, which copies
            // every value that ToXmlNode writes.
            XmlNode node = ToXmlNode();
            var clone = new FileExtension(GetPackage(), node, GetPackage().GetAttachedData(), "appv") {SourceConfiguration = targetConfiguration};

            if (ProgId != null)
            {
                ProgrammaticIdentifier targetProgId = null;
                // ProgIds are looked up by lower-cased name so an existing entry in the target
                // configuration is reused and updated instead of duplicated.
                if (GetPackage().IntegrationSubsystems.GetSubsystems()[targetConfiguration].ProgrammaticIdentifiers.ContainsKey(ProgId.Name.ToLowerInvariant()))
                {
                    targetProgId = GetPackage().IntegrationSubsystems.GetSubsystems()[targetConfiguration].ProgrammaticIdentifiers[ProgId.Name.ToLowerInvariant()];
                    // The existing target entry takes this ProgId's data, so the target
                    // configuration holds a single instance per name.
                    targetProgId.CopyFrom(ProgId, false);
                }

                if (targetProgId == null)
                {
                    // Only when the target configuration has no entry by this name is a new ProgId
                    // cloned.
                    targetProgId = ProgId.Clone(targetConfiguration);
                }

                clone.ProgId = targetProgId;
            }

            if (OpenWithProgIdList != null)
            {
                clone.OpenWithProgIdList = new List<ProgrammaticIdentifier>(OpenWithProgIdList.Count);

                foreach (var progId in OpenWithProgIdList)
                {
                    ProgrammaticIdentifier targetProgId = null;
                    if (GetPackage().IntegrationSubsystems.GetSubsystems()[targetConfiguration].ProgrammaticIdentifiers.ContainsKey(progId.Name.ToLowerInvariant()))
                    {
                        targetProgId = GetPackage().IntegrationSubsystems.GetSubsystems()[targetConfiguration].ProgrammaticIdentifiers[progId.Name.ToLowerInvariant()];
                        targetProgId.CopyFrom(progId, false);
                    }

                    if (targetProgId == null)
                    {
                        targetProgId = progId.Clone(targetConfiguration);
                    }
                    clone.OpenWithProgIdList.Add(targetProgId);
                }
            }

            return clone;


        }

        #endregion

        /// <summary>
        /// Gets the hashcode for this unique resource
        /// </summary>
        /// <returns>the hascode for this unique resource</returns>
        public override int GetHashCode()
        {
            // The hash uses only the extension name, matching Equals.
            return Extension == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Extension);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FileExtension)) return false;

            return (this as IEquatable<FileExtension>).Equals((FileExtension) obj);
        }
    }
}
