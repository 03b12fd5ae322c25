namespace Lorvevo.LibV.IntegrationSubsystems
{
	using System;
	using System.Xml;
	using Exceptions;
	using Data;

    /// <summary>
    /// Wrapper around a COM Local Server
    /// </summary>
    public class ComLocalServer
        : AppVPackageObjectBase
    {
        /// <summary>
        /// Article: CommandLine
        /// Gets or sets the string that contains the command line parameters that are registered for the COM class.
        /// </summary>
        public ParseableString Command
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Article: ServerExecutable
        /// Gets or sets is the name of the module that contains the local server.
        /// </summary>
        public ParseableString ServerExecutable
        {
            get;
            private set;
        }

        /// <summary>
        /// Each child element is written only when its encoded value is non-empty, so an empty
        /// LocalServer element is possible.
        /// </summary>
        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {            
            XmlElement localServerNode = GetPackage().AppendElement("LocalServer", null, GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

            if (!String.IsNullOrEmpty(Command.Encoded))
            {
                GetPackage().AppendElement("CommandLine", localServerNode, null, "appv").InnerText = Command.Encoded;
            }

            if (!String.IsNullOrEmpty(ServerExecutable.Encoded))
            {
                GetPackage().AppendElement("ServerExecutable", localServerNode, null, "appv").InnerText = ServerExecutable.Encoded;
            }

            return localServerNode;
        }
        
        /// <summary>
        /// Constructs a new ComLocalServer instance
        /// </summary>
        public ComLocalServer(AppVPackage package)
        {
            SetPackage(package);
            Command = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            ServerExecutable = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Unknown child elements are ignored. A missing element leaves the matching
        /// ParseableString with a null value.
        /// </summary>
        internal ComLocalServer(AppVPackage package, XmlNode manifestNode, XmlNamespaceManager nsMgr)
            : this(package)
        {
            foreach (XmlNode node in manifestNode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "CommandLine":
                        // Assigning through Encoded keeps the stored form intact, which allows the
                        // value to be written back unchanged.
                        Command.Encoded = node.InnerText;
                        break;
                    case "ServerExecutable":
                        ServerExecutable.Encoded = node.InnerText;
                        break;
                }
            }
        }
    }
}
