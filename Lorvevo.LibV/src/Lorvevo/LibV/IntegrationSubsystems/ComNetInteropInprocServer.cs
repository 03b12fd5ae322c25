/*
 * Holds the class, assembly and runtime version of a .NET-interop COM in-process server. The
 * values are read from an XML node's children and written back as an InprocServer element. Both
 * constructors attach the package first, and CreateXmlNode relies on that package to build the
 * elements.
 */
using System.Xml;
using System.Xml.XPath;

namespace Lorvevo.LibV.IntegrationSubsystems {
    public class ComNetInteropInprocServer : ComInprocServerBase {
        public string Class { get; set; }
        public string Assembly { get; set; }
        public string RuntimeVersion { get; set; }
        internal System.Xml.XmlNode CreateXmlNode(string appvNs = "appv") {
            // The root gets no parent and takes its namespace from the package's table under the
            // appvNs key. Its three children are attached to it with a null namespace argument.
            System.Xml.XmlElement comInprocServerNode = GetPackage().CreateElementNode("InprocServer", null, GetPackage().GetNamespaces()[appvNs], "appv");
            GetPackage().CreateElementNode("Class", comInprocServerNode, null, "appv").InnerText = Class;
            GetPackage().CreateElementNode("Assembly", comInprocServerNode, null, "appv").InnerText = Assembly;
            GetPackage().CreateElementNode("RuntimeVersion", comInprocServerNode, null, "appv").InnerText = RuntimeVersion;
            return comInprocServerNode;
        }
        public ComNetInteropInprocServer(AppVPackage package) {
            SetPackage(package);
        }
        /// <summary>
        /// Chaining to this(package) sets the package before any parsing.
        /// </summary>
        internal ComNetInteropInprocServer(AppVPackage package, System.Xml.XmlNode comServerNode, System.Xml.XmlNamespaceManager nsmgr) : this(package) {
            foreach (XmlNode node in comServerNode.ChildNodes) {
                // Matching on local name ignores the prefix. Unrecognised children are skipped,
                // and absent ones leave their property null.
                switch (node.LocalName) {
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
