using System;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents DDE command information.
    /// </summary>
    public class DdeCommandInformation : AppVPackageObjectBase
    {
        private string _Command;
        /// <summary>
        /// Gets or sets the command to use.
        /// </summary>
        public string Command
        {
            get
            {
                return _Command;
            }

            set
            {
                _Command = value;
            }
        }

        private string _Application;
        /// <summary>
        /// Gets or sets the application the command applies to.
        /// </summary>
        public string Application
        {
            get
            {
                return _Application;
            }

            set
            {
                _Application = value;
            }
        }

        private string _Topic;
        /// <summary>
        /// Gets or sets the DDE topic.
        /// </summary>
        public string Topic
        {
            get
            {
                return _Topic;
            }

            set
            {
                _Topic = value;
            }
        }

        private string _IfExec;
        /// <summary>
        /// Gets or sets the application to check to see if the DDE command should be run or not.
        /// </summary>
        public string IfExec
        {
            get
            {
                return _IfExec;
            }

            set
            {
                _IfExec = value;
            }
        }

        /// <summary>
        /// Initializes a new DdeCommandInformation object.
        /// </summary>
        /// <param name="package">The package that owns the new object.</param>
        public DdeCommandInformation(AppVPackage package)
        {
            SetPackage(package);
        }

        /// <summary>
        /// Generates an XML representation of the element.
        /// </summary>
        /// <param name="appvNamespaceAlias">The namespace prefix to use.</param>
        /// <returns>The generated element.</returns>
        internal XmlNode BuildXml(string appvNamespaceAlias = "appv")
        {
            // DdeCommand is always written, even when Command is null. The other three elements
            // appear only when they are not null, and an empty string still produces an element.
            XmlElement Container = GetPackage().AppendElement("DdeExec", null, GetPackage().GetNamespaceMap()[appvNamespaceAlias], "appv");

            global::Helpers.XmlHelper.AppendContent(GetPackage().AppendElement("DdeCommand", Container, null, "appv"), this.Command);

            // Entire Application seems to be optional, so...
            if (this.Application != null)
            {
                global::Helpers.XmlHelper.AppendContent(GetPackage().AppendElement("Application", Container, null, "appv"), this.Application);
            }

            // Entire IfExec seems to be optional, so...
            if (this.IfExec != null)
            {
                global::Helpers.XmlHelper.AppendContent(GetPackage().AppendElement("IfExec", Container, null, "appv"), this.IfExec);
            }

            // Topic seems to be optional too
            if (this.Topic != null)
            {
                global::Helpers.XmlHelper.AppendContent(GetPackage().AppendElement("Topic", Container, null, "appv"), this.Topic);
            }

            return Container;
        }

        /// <summary>
        /// Initializes a new DdeCommandInformation instance.
        /// </summary>
        /// <param name="node">The XmlNode to begin the decode at.</param>
        /// <param name="nameSpaceManager">The XmlNamespaceManager to use to process the XML data.</param>
        internal DdeCommandInformation(AppVPackage package, XmlNode node, XmlNamespaceManager nameSpaceManager)
            : this(package)
        {
            // Children are matched by local name alone, ignoring the namespace. Any unknown
            // element is skipped, and when an element repeats, the last one wins.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "DdeCommand":
                        {
                            Command = childNode.InnerText;
                            break;
                        }
                    case "Application":
                        {
                            Application = childNode.InnerText;
                            break;
                        }
                    case "IfExec":
                        {
                            IfExec = childNode.InnerText;
                            break;
                        }
                    case "Topic":
                        {
                            Topic = childNode.InnerText;
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Represents DDE command information for url protocols.
    /// </summary>
    public class UrlProtocolDdeCommandInformation : DdeCommandInformation
    {
        private bool _NoActivateHandler;
        /// <summary>
        /// Gets or sets whether url protocol DDE command information should be marked to not activate handler applications.
        /// </summary>
        public bool NoActivateHandler
        {
            get
            {
                return _NoActivateHandler;
            }

            set
            {
                _NoActivateHandler = value;
            }
        }

        /// <summary>
        /// Initializes a new UrlProtocolDdeCommandInformation object.
        /// </summary>
        /// <param name="package">The package that owns the new object.</param>
        public UrlProtocolDdeCommandInformation(AppVPackage package)
            : base(package)
        {
            // Pass-thru constructor
        }

        /// <summary>
        /// Initializes a new UrlProtocolDdeCommandInformation instance.
        /// </summary>
        /// <param name="node">The XmlNode to begin the decode at.</param>
        /// <param name="nameSpaceManager">The XmlNamespaceManager to use to process the XML data.</param>
        internal UrlProtocolDdeCommandInformation(AppVPackage package, XmlNode node, XmlNamespaceManager nameSpaceManager)
            : base(package, node, nameSpaceManager)
        {
            // Find NoActivateHandler
            XmlNode HandlerNode = node.SelectSingleNode("appv:NoActivateHandler", nameSpaceManager);
            if (HandlerNode != null)
            {
                // Only the presence of the element counts; its contents are ignored. An absent
                // element leaves the flag false.
                NoActivateHandler = true;
            }
        }

        /// <summary>
        /// Generates an XML representation of the element.
        /// </summary>
        /// <param name="appvNamespaceAlias">The namespace prefix to use.</param>
        /// <returns>The generated element.</returns>
        internal XmlNode BuildXmlWithHandlerFlag(string appvNamespaceAlias = "appv")
        {
            // The base element is built with the "appv" alias regardless of the argument.
            XmlNode ExecNode = base.BuildXml("appv");
            if (NoActivateHandler == true)
            {
                global::Helpers.XmlHelper.AppendContent(GetPackage().AppendElement("NoActivateHandler", ExecNode, null, "appv"), String.Empty);
            }

            return ExecNode;
        }
    }
}
