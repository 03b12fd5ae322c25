using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// This class represents an OLE Verb instance.
    /// </summary>
    public class OleVerb : AppVPackageObjectBase
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the verb index.
        /// </summary>
        public long Index { get; set; }


        /// <summary>
        /// Gets the verb value.
        /// </summary>
        public String Value { get; set; }
        #endregion

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="OleVerb"/> class.
        /// </summary>
        public OleVerb(AppVPackage package) 
            : base() 
        {
            this.SetPackage(package);
        }

        /// <summary>
        /// Returns the XML definition of the <see cref="OleVerb"/> class.
        /// </summary>
        /// <returns>The XML representation of the <see cref="OleVerb"/> class.</returns>
        internal XmlNode ToXmlNode(String v = "appv")
        {
            var root = GetPackage().AppendElement("Verb"
                , null, GetPackage().GetNamespaceMap()[v], "appv");
            // Written with the invariant culture so that the index parses back with Int64.TryParse
            // regardless of the machine's locale.
            GetPackage().AppendElement("Index",
root, null, "appv").InnerText = this.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A null Value produces an empty element, which reads back as an empty string, not
            // null.
            GetPackage().AppendElement("Value",
root, null, "appv").InnerText = this.Value;
            return root;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OleVerb"/> class.
        /// </summary>
        internal OleVerb(AppVPackage p, XmlNode node, XmlNamespaceManager nsp)
            : this(p)
        {

            foreach (XmlNode childNode in node.ChildNodes)
            {
                // Children are matched by local name; unrecognised ones are ignored, and a missing
                // Index stays 0.
                switch (childNode.LocalName)
                {
                    case "Index":
                        long index = 0;
                        // Text that is not a valid signed 64-bit integer, for example "1.5" or an
                        // overflowing value, raises an error instead of defaulting to 0.
                        if (!Int64.TryParse(childNode.InnerText, out index))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:Index");
                        }

                        this.Index = index;
                        break;

                    case "Value":
                        this.Value = childNode.InnerText;
                        break;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// This class represents an Ole Protocol definition.
    /// </summary>
    public class ComStdFileEditingProtocol : AppVPackageObjectBase
    {
        #region Public Properties

        /// <summary>
        /// Gets the server path.
        /// </summary>
        public ParseableString ServerPath { get; private set; }

        /// <summary>
        /// Gets the list of verbs for the instance.
        /// </summary>
        public IList<OleVerb> Verbs { get; private set; }
        #endregion

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ComStdFileEditingProtocol"/> class.
        /// </summary>
        public ComStdFileEditingProtocol(AppVPackage package) : base()
        {
            this.SetPackage(package);
            this.ServerPath = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            this.Verbs = new List<OleVerb>();
        }

        /// <summary>
        /// Converts the instance into an XML node.
        /// </summary>
        internal XmlNode ToXmlNode(String v="appv")
        {

            var root = GetPackage().AppendElement("StdFileEditingProtocol"
                , null, GetPackage().GetNamespaceMap()[v], "appv");
            // Server is always written, even when the path is empty, whereas Verbs is omitted when
            // there are none.
            GetPackage().AppendElement("Server", root, null, "appv").InnerText = this.ServerPath.Encoded;
            if (this.Verbs != null && this.Verbs.Count > 0)
            {
                var verbsNode = GetPackage().AppendElement("Verbs",
root, null, "appv");
                foreach (var verb in this.Verbs)
                {
                    // Each verb is written with the default "appv" prefix, not the v passed to
                    // this method.
                    verbsNode.AppendChild(verb.ToXmlNode());
                }
            }
            return root;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ComStdFileEditingProtocol"/> class.
        /// </summary>
        internal ComStdFileEditingProtocol(AppVPackage p, XmlNode node, XmlNamespaceManager nsp)
            : this(p)
        {
            // A missing Server element leaves ServerPath at its empty default instead of failing.
            var serverNode = node.SelectSingleNode("appv:Server", nsp);
            if (serverNode != null)
            {
                this.ServerPath.Encoded = serverNode.InnerText;
            }
            // Verbs must be nested under a Verbs element to be found; an absent or empty Verbs
            // list returns early, leaving the list empty.
            var verbs = node.SelectNodes("appv:Verbs/appv:Verb", nsp);
            if (verbs == null || verbs.Count == 0)
                return;
            foreach (XmlNode verbNode in verbs)
            {
                var verb = new OleVerb(p, verbNode, nsp);
                this.Verbs.Add(verb);
            }
        }
        #endregion

    }
}
