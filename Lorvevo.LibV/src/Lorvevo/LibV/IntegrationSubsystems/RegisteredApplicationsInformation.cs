using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System.Xml;

    /// <summary>
    /// Represents the needed information of a registered application
    /// </summary>
    public class RegisteredApplicationsInformation : AppVPackageObjectBase
    {
        /// <summary>
        /// The target locally managed program id
        /// </summary>
        public ProgrammaticIdentifier ProgId { get; set; }

        /// <summary>
        /// The Reigstry path for the capabilities key i.e. SOFTWARE\\Microsoft\\Office\\15.0\\..\\Microsoft Office 15.0
        /// </summary>
        public string RegistryPath { get; set; }

        internal RegisteredApplicationsInformation()
        {
            
        }
        /// <summary>
        /// Loads and parses registered application information from xml node
        /// </summary>
        /// <param name="node"></param>
        /// <param name="manager"></param>
        internal RegisteredApplicationsInformation(XmlNode node, XmlNamespaceManager manager)
        {
            XmlNode nameNode = node.SelectSingleNode("appv:Name", manager);
            if (nameNode != null)
            {
                // The Name text is held as the ProgId name to resolve later; with no Name element
                // nothing is attached.
                StringHolder progId = new StringHolder();
                progId.Value = nameNode.InnerText;
                
                SetAttachedData(progId);
            }
            
            XmlNode pathNode = node.SelectSingleNode("appv:Path", manager);
            if (pathNode != null)
            {
                RegistryPath = pathNode.InnerText;
            }

        }
    }
}
