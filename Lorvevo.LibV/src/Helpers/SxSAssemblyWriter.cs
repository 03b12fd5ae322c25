/*
 * Writes every SxS assembly in the subsystem into the manifest XML under root. For each entry it
 * creates an AppV.SxSAssembly extension container and renders the entry as an SxSAssembly node. It
 * then wraps that node through PackUpStructure with the appv1.1 namespace taken from the package's
 * namespace map.
 */
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
  internal static class SxSAssemblyWriter
  {
    #region SxSAssembly
    internal static void WriteSxSAssemblies(XmlNode root, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, SxSAssemblyExtensionsSubsystem internalSxSAssemblySubsystem, ApplicationsSubsystem applicationsSubsystem)
    {
      foreach (SxSAssemblyExtension sxSAssemblyEntry in internalSxSAssemblySubsystem.SxSAssemblies)
      {
        var sxsAssemblyNodeContainer = ManifestExtensionBase.CreateExtensionElement(xmlNsm, appVMasterDom, "AppV.SxSAssembly", AppVFormatVersion.Version50Sp2, "appv1.1");
        // Uses the appv1.1 prefix, the same one given to the container and to PackUpStructure.
        var sxsAssemblyNode = sxSAssemblyEntry.ToXmlNode("appv1.1");

        XmlHelper.AppendFragmentToNode(sxsAssemblyNodeContainer, XmlHelper.PackUpStructure(sxsAssemblyNode, "appv1.1", appVMasterDom.GetNamespaceMap()["appv1.1"]), null, true);
        // The container is attached to root only after its fragment is in place, so root receives
        // the finished element.
        XmlHelper.AppendFragmentToNode(root, sxsAssemblyNodeContainer, null, true);
      }
    }
    #endregion
  }
}
