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
        var appxExtensions = ManifestExtensionBase.CreateExtensionElement(namespaceManager, package, "AppV.ActiveX",
          AppVFormatVersion.Version50Sp2, "appv");

        var virtual11Element = activeXControlExtension.BuildXmlNode("");

        XmlHelper.InsertChild(appxExtensions, virtual11Element, null, true);

        XmlHelper.InsertChild(parentNode, appxExtensions, null, true);
      }
    }
  }
}
