/*
 * Reads and writes the Objects section of a package manifest for an objects subsystem. ReadObjects
 * requires an appv:Objects element, reads optional boolean flags from it and from its optional
 * NotIsolate child, and adds each Object element's Name to NonIsolatedObjects. WriteObjects
 * reverses this: it builds an extension element holding Objects, NotIsolate and one Object per
 * stored name, then inserts it under the root node.
 */
namespace Helpers
{
    using System;
    using System.Xml;

    using Lorvevo.LibV;
    using Lorvevo.LibV.IntegrationSubsystems;
    using Lorvevo.LibV.Exceptions;

    internal static class ObjectsXmlSerializer
    {
        internal static void ReadObjects(
            XmlNode rootNode,
            XmlNamespaceManager ns,
            AppVPackage package,
            ObjectsSubsystem subsystem)
        {
            // The "appv" prefix must already be registered in ns, or the XPath query cannot
            // resolve it.
            XmlNode objectsNode = rootNode.SelectSingleNode("appv:Objects", ns);

            if (objectsNode == null)
            {
                throw new MissingAppxManifestElementException("appv:Objects");
            }

            //Read the option attributes on the Objects element
            bool result;
            // The attribute is optional, and when it is absent the flag is left unset. TryParse
            // accepts "true" or "false" in any case, so "True" parses but "1" throws.
            if (objectsNode.HasAttribute("IsolateLegacyListOfObjects"))
            {
                result = false;
                if (!Boolean.TryParse(objectsNode.GetAttributeString("IsolateLegacyListOfObjects", null), out result))
                {
                    throw new InvalidAppxManifestAttributeDataException("IsolateLegacyListOfObjects");
                }

                subsystem.SetIsolationFlag(result);
            }

            XmlNode notVirtualizedObjectsNode = objectsNode.SelectSingleNode("appv:NotIsolate", ns);

            // A missing NotIsolate child is not an error. The root flag read above still applies,
            // and no names are added.
            if (notVirtualizedObjectsNode == null)
            {
                return;
            }

            if (notVirtualizedObjectsNode.HasAttribute("IsolateLegacyListOfObjects"))
            {
                result = false;
                if (!Boolean.TryParse(notVirtualizedObjectsNode.GetAttributeString("IsolateLegacyListOfObjects", null), out result))
                {
                    throw new InvalidAppxManifestAttributeDataException("IsolateLegacyListOfObjects");
                }

                subsystem.SetExclusionFlag(result);
            }

            XmlNodeList objectNodes = notVirtualizedObjectsNode.SelectNodes("appv:Object", ns);

            if (objectNodes != null)
            {
                foreach (XmlNode node in objectNodes)
                {
                    // Object elements without a Name attribute are skipped silently.
                    if (node.HasAttribute("Name"))
                    {
                        subsystem.NonIsolatedObjects.Add(node.GetAttributeString("Name", null));
                    }
                }
            }
        }

        internal static void WriteObjects(
            XmlNode rootNode,
            XmlNamespaceManager ns,
            AppVPackage package,
            ObjectsSubsystem subsystem,
            ApplicationsSubsystem applications)
        {
            // With no names stored, nothing at all is written, so isolation flags set on their own
            // produce no output.
            if (subsystem.NonIsolatedObjects.Count == 0)
            {
                return;
            }

            XmlElement appvExtensibility = ManifestExtensionBase.CreateExtensionElement(
              ns,
              package,
              "AppV.Objects",
              AppVFormatVersion.Version50,
              "appv");

            //Generate the Objects element
            XmlElement objectsElement = package.AppendElement(
                "Objects",
                appvExtensibility,
                package.GetNamespaceMap()["appv"],
                "appv");

            //Set the IsolateLegacyListOfObjects attribute
            Nullable<bool> isolateLegacyInRoot = subsystem.GetIsolationFlag();
            // The flag is written only when it has a value, using the lowercase literals that the
            // reader's TryParse accepts.
            if (isolateLegacyInRoot.HasValue)
            {
                objectsElement.SetAttributeString("IsolateLegacyListOfObjects", subsystem.GetIsolationFlag().Value ? "true" : "false");
            }

            XmlElement notVirtualizedElement = package.AppendElement(
                "NotIsolate",
                objectsElement,
                package.GetNamespaceMap()["appv"],
                "appv");

            Nullable<bool> isolateLegacyInNotVirtualized = subsystem.GetAttachedData();
            if (isolateLegacyInNotVirtualized.HasValue)
            {
                notVirtualizedElement.SetAttributeString("IsolateLegacyListOfObjects", subsystem.GetAttachedData().Value ? "true" : "false");
            }

            // Object elements follow the order of the NonIsolatedObjects collection.
            foreach (string objectName in subsystem.NonIsolatedObjects)
            {
                XmlElement objectElement = package.AppendElement(
                    "Object",
                    notVirtualizedElement,
                    package.GetNamespaceMap()["appv"],
                    "appv");

                package.AppendAttribute(
                  "Name",
                  objectElement).InnerText = objectName;
            }

            // The whole extension element is built detached and is attached to the root only at
            // this point, after all of its children exist.
            XmlHelper.SafeInsertNode(rootNode, appvExtensibility, null, true);
        }
    }
}
