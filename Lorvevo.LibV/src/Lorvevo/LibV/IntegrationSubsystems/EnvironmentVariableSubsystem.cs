/*
 * Keeps, for one configuration, the environment variables the package sets and the names it
 * deletes, and reads and writes the subsystem's XML through the base class's DecodeConfiguration
 * and EncodeConfiguration. None of the methods here touch the two lists; they only pass the XML
 * node on.
 */
using System.Collections.Generic;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Environment variables the package sets (Variables) and removes (DeletedVariables).
    /// </summary>
    public class EnvironmentVariableSubsystem : PackageIntegrationSubsystemsBase
    {
        public IList<VirtualEnvironmentVariable> Variables { get; private set; }

        public IList<string> DeletedVariables { get; private set; }

        /// <summary>
        /// Both lists start empty with capacity 5, so they are never null.
        /// </summary>
        internal EnvironmentVariableSubsystem(AppVPackage package, string configuration)
            : base(package, configuration)
        {
            Variables = new List<VirtualEnvironmentVariable>(5);
            DeletedVariables = new List<string>(5);
        }

        internal void ReadConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            DecodeConfiguration(subsystemNode, nsmgr);
        }

        internal void EncodeManifest(XmlNode packageNode, XmlNamespaceManager nsmgr)
        {
            // The EnvironmentVariables element is built and appended to the package node only
            // while Enabled is false; when it is true, nothing is written.
            if (!Enabled)
            {
                XmlElement subsystemNode = GetPackage().AppendElement("EnvironmentVariables", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                EncodeConfiguration(subsystemNode, nsmgr);
                XmlHelper.AppendChild(packageNode, subsystemNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode subsystemsNode, XmlNamespaceManager nsmgr)
        {
            // SelectSingleNode gives null when no appv:EnvironmentVariables element exists under
            // the node, and that null is passed on as is.
            EncodeConfiguration(subsystemsNode.SelectSingleNode("appv:EnvironmentVariables", nsmgr), nsmgr);
        }
    }
}
