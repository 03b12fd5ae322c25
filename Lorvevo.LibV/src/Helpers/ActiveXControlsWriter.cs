/*
 * Writes each ActiveX control of the subsystem as its own AppV.ActiveX extension element, tagged
 * with AppVFormatVersion.Version50Sp2, and appends it to the parent node; an empty control list
 * adds nothing.
 */
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
  internal static class ActiveXControlsWriter
  {
    internal static void WriteActiveXControls(XmlNode parentNode, XmlNamespaceManager namespaceManager, AppVPackage package,
      ActiveXControlsSubsystem activeXControls, ComSubsystem com)
    {
      if (activeXControls.ActiveXControls.Count == 0)
      {
        return;
      }

      foreach (var activeXControlExtension in activeXControls.ActiveXControls)
      {
        var extensionElement = ManifestExtensionBase.CreateExtensionElement(namespaceManager, package, "AppV.ActiveX",
          AppVFormatVersion.Version50Sp2, "appv");

        // The empty key selects the namespace in which the ActiveX element is built.
        var activeXControlNode = activeXControlExtension.BuildXmlNode("");

        XmlHelper.InsertChild(extensionElement, activeXControlNode, null, true);

        XmlHelper.InsertChild(parentNode, extensionElement, null, true);
      }
    }
  }
}
