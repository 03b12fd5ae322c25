using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class FontsSubsystem : PackageIntegrationSubsystemsBase
    {
        /// <summary>
        /// Gets the list of fonts to publish when the package is published.
        /// </summary>
        /// <remarks>
        /// The list is only created for the internal subsystem; configuration-specific subsystems return <c>null</c>.
        /// </remarks>
        public IList<VirtualFontExtension> Fonts { get; internal set; }

        internal FontsSubsystem(AppVPackage package, string configuration) : base(package, configuration)
        {
            if (string.IsNullOrEmpty(configuration))
                Fonts = new List<VirtualFontExtension>(5);
        }

        /// <summary>
        /// Only the enabled state is decoded here. The Fonts list is not filled by this method.
        /// </summary>
        internal void ReadConfiguration(XmlNode node, XmlNamespaceManager ns) {
            base.DecodeConfiguration(node, ns);
        }

        internal void EncodeManifest(XmlNode node, XmlNamespaceManager ns) {
            // As with the other subsystems, an element is emitted only when the subsystem is
            // disabled.
            if (!Enabled)
            {
                var sub = GetPackage().AppendElement("Fonts", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                base.EncodeConfiguration(sub, ns);
                XmlHelper.InsertAfter(node, sub, null, true);
            }
        }

        /// <summary>
        /// This assumes appV:Fonts already exists under the template node. If it is missing, the
        /// null result is passed on to EncodeConfiguration.
        /// </summary>
        internal void EncodeDynamicConfiguration(XmlNode packageTemplateNode, XmlNamespaceManager ns)
        {
            var node = packageTemplateNode.SelectSingleNode("appv:Fonts", ns);
            base.EncodeConfiguration(node, ns);
        }
    }
}
