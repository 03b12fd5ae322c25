namespace Lorvevo.LibV.IntegrationSubsystems
{
	using System;
	using System.Xml;
	using Exceptions;
	using Data;

    /// <summary>
    /// Wrapper around a COM Inproc Server
    /// </summary>
    public class ComInprocServer
        : AppVPackageObjectBase
    {
        /// <summary>
        /// Article: Class
        /// Gets or sets the fully qualified .NET Framework class name contained in the managed .DLL assembly.
        /// </summary>
        public string Class
        {
            get;
            set;
        }
        
        /// <summary>
        /// Article: Assembly
        /// Gets or sets the fully qualified .NET Framework assembly name.
        /// </summary>
        public string Assembly
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the version of the .NET Framework runtime used to execute this managed component.
        /// </summary>
        public string RuntimeVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Article: Library
        /// Gets or sets these properties describe the name of the binary that does not have the managed .dll file extension but contains implementations of one or more classes described using the Class element.
        /// </summary>
        public ParseableString Library
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Article: ThreadingModel
        /// Gets or sets the threading model property is normally set to Both.
        /// </summary>
        public ComThreadingMode? ThreadingModel
        {
            get;
            set;
        }

        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {            
            XmlElement inprocServerNode = GetPackage().AppendElement("InprocServer", null, GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

            // Library is written when it has a non-empty encoded value. Each string property is
            // written only when it is non-empty.
            if (!String.IsNullOrEmpty(Library.Encoded))
            {
                GetPackage().AppendElement("Library", inprocServerNode, null, "appv").InnerText = Library.Encoded;
            }

            if (ThreadingModel.HasValue)
            {
                // The enum name is written, for example Both. The reader parses it back
                // case-insensitively.
                GetPackage().AppendElement("ThreadingModel", inprocServerNode, null, "appv").InnerText = ThreadingModel.ToString();
            }

            if (!String.IsNullOrEmpty(Class))
            {
                GetPackage().AppendElement("Class", inprocServerNode, null, "appv").InnerText = Class;
            }

            if (!String.IsNullOrEmpty(Assembly))
            {
                GetPackage().AppendElement("Assembly", inprocServerNode, null, "appv").InnerText = Assembly;
            }

            if (!String.IsNullOrEmpty(RuntimeVersion))
            {
                GetPackage().AppendElement("RuntimeVersion", inprocServerNode, null, "appv").InnerText = RuntimeVersion;
            }

            return inprocServerNode;
        }
        
        /// <summary>
        /// Constructs a new ComInprocServer instance
        /// </summary>
        public ComInprocServer(AppVPackage package)
        {
            SetPackage(package);
            // Only Library is pre-created. The string properties stay null until they are read.
            Library = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        internal ComInprocServer(AppVPackage package, XmlNode manifestNode, XmlNamespaceManager nsMgr)
            : this(package)
        {
            foreach (XmlNode node in manifestNode.ChildNodes)
            {
                // Elements with empty text are skipped entirely, so an empty element leaves its
                // property unset.
                if (!String.IsNullOrEmpty(node.InnerText))
                {
                    switch (node.LocalName)
                    {
                        case "Library":
                            Library.Encoded = node.InnerText;
                            break;
                        case "ThreadingModel":
                            try
                            {
                                // An unrecognized threading model is logged and ThreadingModel
                                // stays null, so loading does not fail.
                                ThreadingModel = (ComThreadingMode)Enum.Parse(typeof(ComThreadingMode), node.InnerText, true);
                            }
                            catch (Exception e)
                            {
                               global::Helpers.InternalLogStore.Record(e);
                            }
                            break;
                        case "Class":
                            Class = node.InnerText;
                            break;
                        case "Assembly":
                            Assembly = node.InnerText;
                            break;
                        case "RuntimeVersion":
                            RuntimeVersion = node.InnerText;
                            break;
                    }
                }
            }
        }
    }
}
