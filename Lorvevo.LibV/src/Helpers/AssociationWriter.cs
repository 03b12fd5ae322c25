using System;
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
    /// <summary>
    /// Reads and writes file type association data in package manifests.
    /// </summary>
    internal static class AssociationWriter
    {
        /// <summary>
        /// Internal routine to clone FileTypeAssociations subsystem objects into explicit objects.
        /// </summary>
        /// <param name="node">The node to clone from.</param>
        /// <param name="nameSpaceManager">The XML manager to use for querying node data.</param>
        /// <param name="package">The package that owns these objects.</param>
        /// <param name="subsystem">The subsystem to clone objects into.</param>
        /// <param name="appSubsys">The subsystem associated with the applications on the system.</param>
        /// <param name="sourceConfiguration">Optional argument to specify the name of the source configuration.</param>
        internal static void ReadProgIds(XmlNode node, XmlNamespaceManager nameSpaceManager, AppVPackage package, FileTypeAssociationsSubsystem subsystem, ApplicationsSubsystem appSubsys, string sourceConfiguration = null)
        {
            // First cache all Programmatic Identifiers
            XmlNodeList progIds = node.SelectNodes("appv:FileTypeAssociation/appv:ProgId", nameSpaceManager);
            // ProgIDs are read before extensions so that the registry already holds every ProgID
            // when an extension looks one up.
            if (progIds != null)
            {
                foreach(XmlNode progIdNode in progIds)
                {
                    // This constructor reads only Name. When that name is already registered, the
                    // registered object is reused and updated, so one ProgID shared by several FTA
                    // elements stays a single object.
                    ProgrammaticIdentifier progId = new ProgrammaticIdentifier(package, progIdNode, nameSpaceManager);
                    if(package.IntegrationSubsystems.GetSubsystemRegistry()[sourceConfiguration ?? ""].ProgrammaticIdentifiers.ContainsKey(progId.Name.ToLowerInvariant()))
                    {
                        // This PID is already defined elsewhere, so update that one
                        progId = package.IntegrationSubsystems.GetSubsystemRegistry()[sourceConfiguration ?? ""].ProgrammaticIdentifiers[progId.Name.ToLowerInvariant()];
                    }
                    progId.LoadFromXml(package, progIdNode, nameSpaceManager, appSubsys, sourceConfiguration);
                    progId.SourceConfiguration = sourceConfiguration;

                    // Contains uses the Name-based Equals, so duplicate ProgIDs are added only
                    // once.
                    if (!subsystem._ProgIds.Contains(progId)) 
                    {
                        subsystem._ProgIds.Add(progId);
                    }
                }
            }

            // Now cache the file extension data
            XmlNodeList fileExtensions = node.SelectNodes("appv:FileTypeAssociation/appv:FileExtension", nameSpaceManager);
            if (fileExtensions != null)
            {
                foreach (XmlNode fileExtensionNode in fileExtensions)
                {
                    FileExtension fileExtension = new FileExtension(package, fileExtensionNode, nameSpaceManager, "appv");
                    fileExtension.SourceConfiguration = sourceConfiguration;
                    subsystem._FileExtensions.Add(fileExtension);
                }
            }
        }

        /// <summary>
        /// Internal routine to convert the contents of the specified FileTypeAssociations subsystem into XA-APP-V XML.
        /// </summary>
        /// <param name="node">The parent node to export to.</param>
        /// <param name="nameSpaceManager">The XML manager to use for querying node data.</param>
        /// <param name="package">The package that owns these objects.</param>
        /// <param name="subsystem">The subsystem to use as the source of objects.</param>
        internal static void WriteAssociations(XmlNode node, XmlNamespaceManager nameSpaceManager, AppVPackage package, FileTypeAssociationsSubsystem subsystem, ApplicationsSubsystem appSubsys)
        {
            // Keep track of every progId we've exported
            System.Collections.Generic.List<string> exportedProgIds = new System.Collections.Generic.List<string>(subsystem._FileExtensions.Count);

            // Export PIDs and extension information
            // Let the individual extensions each have their own FTA element.
            foreach (FileExtension extension in subsystem.FileExtensions)
            {
                // Each extension gets its own extension element wrapping a FileTypeAssociation.
                // Its ProgID is written inline, so a ProgID shared by extensions is written once
                // per extension.
                XmlElement associationElement = ManifestExtensionBase.CreateExtensionElement(nameSpaceManager, package, "AppV.FileTypeAssociation", AppVFormatVersion.Version50, "appv");

                // <FTA>...
                XmlElement fta = package.AppendElement("FileTypeAssociation", associationElement, package.GetNamespaceMap()["appv"], "appv");

                // Export the extension string
                XmlNode extensionNode = extension.ToXmlNode("appv");
                XmlHelper.AppendContent(fta, extensionNode, null, true);

                // Export the progId (to keep track of exported progIds as well) & write it out
                if(extension.ProgId != null)
                {
                    XmlHelper.AppendContent(fta, extension.ProgId.ToXmlNode(strict: false), null, true);
                    // Names are matched by exact ordinal comparison, while the registry keys on
                    // lower-cased names, so ProgIDs whose names differ only in case are treated as
                    // separate here.
                    if (!exportedProgIds.Contains(extension.ProgId.Name))
                    {
                        exportedProgIds.Add(extension.ProgId.Name);
                    }
                }

                XmlHelper.AppendContent(node, associationElement, null, true);
            }

            // Now export all the PIDs that weren't written out previously, which are the PIDs that don't have associated extensions
            foreach(ProgrammaticIdentifier progId in subsystem.ProgIds)
            {
                // This second pass writes the ProgIDs that no extension refers to, each one in its
                // own FileTypeAssociation.
                if (! (exportedProgIds.Contains(progId.Name) ))
                {
                    // Export with it's own FTA element
                    XmlElement associationElement = ManifestExtensionBase.CreateExtensionElement(nameSpaceManager, package, "AppV.FileTypeAssociation", AppVFormatVersion.Version50, "appv");

                    // <FTA>...
                    XmlElement fta = package.AppendElement("FileTypeAssociation", associationElement, package.GetNamespaceMap()["appv"], "appv");
                    XmlHelper.AppendContent(fta, progId.ToXmlNode(strict: false), null, true);

                    XmlHelper.AppendContent(node, associationElement, null, true);
                }
            }
        }

        /// <summary>
        /// Internal routine to export the file type association extensions of the specified subsystem into XA-APP-V XML.
        /// </summary>
        /// <param name="node">The parent node to export to.</param>
        /// <param name="nameSpaceManager">The XML manager to use for querying node data.</param>
        /// <param name="package">The package that owns these objects.</param>
        /// <param name="subsystem">The subsystem to use as the source of objects.</param>
        internal static void WriteSubsystemExtensions(XmlNode node, XmlNamespaceManager nameSpaceManager, AppVPackage package, FileTypeAssociationsSubsystem subsystem, ApplicationsSubsystem appSubsys)
        {
            XmlNode existingFTAs = node.SelectSingleNode("appv:FileTypeAssociations", nameSpaceManager);

            // The public collection is always written, even when empty. The internal one is
            // written only when it has at least one extension or ProgID.
            if (!subsystem.UseInternalSubsystemExtensionsOnEncoding)
            {
                // Export the public collection
                XmlElement fileExtensionsElement = package.AppendElement("Extensions", null, nameSpaceManager.LookupNamespace("appv"), String.Empty);
                WriteAssociations(fileExtensionsElement, nameSpaceManager, package, subsystem, appSubsys);
                // The elements are built in the appv namespace and then converted before being
                // appended under the existing FileTypeAssociations node. A null result from the
                // lookup above would pass a null parent here.
                XmlHelper.AppendContent(existingFTAs, XmlHelper.ConvertNamespace(fileExtensionsElement, String.Empty, nameSpaceManager.LookupNamespace("appv")), null, true);
            }
            else
            {
                // Export the hidden collection
                if (package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions.Count > 0 || package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.ProgIds.Count > 0)
                {
                    XmlElement fileExtensionsElement = package.AppendElement("Extensions", null, nameSpaceManager.LookupNamespace("appv"), String.Empty);
                    WriteAssociations(fileExtensionsElement, nameSpaceManager, package, package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal, package.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                    XmlHelper.AppendContent(existingFTAs, XmlHelper.ConvertNamespace(fileExtensionsElement, String.Empty, nameSpaceManager.LookupNamespace("appv")), null, true);
                }
            }
        }
    }
}
