/*
 * Stores one configuration's file extensions and the ProgIds they open with. The Add and Remove
 * methods keep the extension list free of equal duplicates and collect each added extension's
 * ProgId into ProgIds. XML reading and writing go through the base class, with an element emitted
 * in the manifest only when the subsystem is disabled.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// File type associations of one configuration: file extensions and the ProgIds they open with.
    /// </summary>
    public class FileTypeAssociationsSubsystem : PackageExtensionSubsystemsBase<FileExtension>
    {
        /// <summary>
        /// These fields are internal, so code in the same assembly can change them directly without
        /// the checks in Add.
        /// </summary>
        internal List<FileExtension> _FileExtensions = new List<FileExtension>(10);
        internal List<ProgrammaticIdentifier> _ProgIds = new List<ProgrammaticIdentifier>(10);

        public ReadOnlyCollection<FileExtension> FileExtensions
        {
            // A new read-only wrapper is made on each get. It reflects later changes but blocks
            // edits, so changes go through Add and Remove.
            get { return new ReadOnlyCollection<FileExtension>(_FileExtensions); }
        }

        /// <summary>ProgIds defined by the associations.</summary>
        public IList<ProgrammaticIdentifier> ProgIds
        {
            // This returns the live list, so callers can add entries without the duplicate check
            // in Add.
            get { return _ProgIds; }
        }

        /// <summary>ProgIds that extensions refer to, where they are not among ProgIds.</summary>
        public IList<ProgrammaticIdentifier> ProgIdsUsedByFileExtensions { get; private set; }

        internal FileTypeAssociationsSubsystem(AppVPackage package, string configuration)
            : base(package, configuration)
        {
            // The list starts empty here, and only Remove(ProgrammaticIdentifier) touches it in
            // this class.
            ProgIdsUsedByFileExtensions = new List<ProgrammaticIdentifier>(10);
        }

        internal void ReadConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            DecodeConfiguration(subsystemNode, nsmgr);
        }

        internal void EncodeManifest(XmlNode packageNode, XmlNamespaceManager nsmgr)
        {
            // The FileTypeAssociations element is written only while Enabled is false.
            if (!Enabled)
            {
                XmlElement subsystemNode = GetPackage().AppendElement("FileTypeAssociations", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                EncodeConfiguration(subsystemNode, nsmgr);
                XmlHelper.AppendChild(packageNode, subsystemNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode subsystemsNode, XmlNamespaceManager nsmgr)
        {
            // If the node has no appv:FileTypeAssociations child, null is passed to
            // EncodeConfiguration.
            EncodeConfiguration(subsystemsNode.SelectSingleNode("appv:FileTypeAssociations", nsmgr), nsmgr);
        }

        /// <summary>
        /// Stores the extension (and its ProgId) under this configuration; an equal extension
        /// already stored is returned instead.
        /// </summary>
        public override FileExtension Add(FileExtension extension)
        {
            // A null extension is ignored and null is returned, so callers must check the result.
            if (extension == null)
                return null;
            // Equality uses FileExtension.Equals in a linear scan. When a match is found, the
            // stored instance is returned and the argument is left unchanged, so callers should
            // keep using the returned object.
            foreach (FileExtension existing in _FileExtensions)
            {
                if (existing.Equals(extension))
                    return existing;
            }
            // Only a newly stored extension is stamped with this configuration's name.
            extension.SourceConfiguration = ConfigurationName;
            _FileExtensions.Add(extension);
            // The ProgId is added once; an extension without a ProgId adds nothing.
            if (extension.ProgId != null && !_ProgIds.Contains(extension.ProgId))
                _ProgIds.Add(extension.ProgId);
            return extension;
        }

        /// <summary>
        /// A duplicate or null ProgId is not stored, but the argument is still returned.
        /// </summary>
        public ProgrammaticIdentifier Add(ProgrammaticIdentifier progId)
        {
            if (progId != null && !_ProgIds.Contains(progId))
                _ProgIds.Add(progId);
            return progId;
        }

        public override void Remove(FileExtension extension)
        {
            if (extension == null)
                return;
            // Only the first equal entry is removed, and its ProgId stays in ProgIds.
            _FileExtensions.Remove(extension);
        }

        public void Remove(ProgrammaticIdentifier progId)
        {
            if (progId == null)
                return;
            _ProgIds.Remove(progId);
            // The ProgId is removed from both lists, while extensions that refer to it are left as
            // they are.
            ProgIdsUsedByFileExtensions.Remove(progId);
        }
    }
}
