using System.Xml;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ShellSubsystem : PackageIntegrationSubsystemsBase
    {
        /// <summary>
        /// Gets a value indicating whether file type extension mappings specifies the enabled setting, or <c>null</c> if the setting is not defined
        /// in the package manifest.
        /// </summary>
        /// <value><c>true</c> if file type extension mappings are enabled; otherwise, <c>false</c>.</value>
        public bool? FileMappingEnabled { get; set; }

        internal ShellSubsystem(AppVPackage package, string configuration) : base(package, configuration)
        {
            // Null means the attribute is absent from the manifest, which is different from false.
            FileMappingEnabled = null;
        }

        internal void ReadConfiguration(XmlNode node, XmlNamespaceManager ns) {
            base.DecodeConfiguration(node, ns);

            /* FileMappingEnabled, optional attribute */
            if (XmlHelper.HasAttribute(node, "FileMappingEnabled"))
            {
                var res = false;

                // bool.TryParse accepts "true" or "false", ignoring case and surrounding
                // whitespace. A value such as "1" throws.
                if (!bool.TryParse(XmlHelper.GetAttribute(node, "FileMappingEnabled", null), out res))
                    throw new InvalidAppxManifestAttributeDataException("FileMappingEnabled");

                FileMappingEnabled = res;
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode node, XmlNamespaceManager ns) {
            // A Shell element is also written while enabled whenever FileMappingEnabled is set, so
            // an explicit value survives the round trip.
            if (!Enabled || FileMappingEnabled.HasValue)
            {
                var shell = GetPackage().AppendElement("Shell", null, GetPackage().GetNamespaceMap()["appv"], "appv");

                if (FileMappingEnabled != null)
                    XmlHelper.SetAttribute(shell, "FileMappingEnabled", FileMappingEnabled.Value ? "true" : "false", null);

                base.EncodeConfiguration(shell, ns);
                XmlHelper.InsertAfter(node, shell, null, true);
            }
        }
    }
}
