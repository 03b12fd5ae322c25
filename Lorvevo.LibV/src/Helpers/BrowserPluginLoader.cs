/*
 * Reads a browser plugin entry from a manifest node into a BrowserPluginsSubsystem, and writes the
 * subsystem's plugins back out as manifest extensions. On load, LoadBrowserPlugin looks up the
 * BrowserPlugin child and uses its Subcategory attribute to pick one of five decode helpers. Each
 * helper builds the matching extension type and appends it to the subsystem's browserPlugins list.
 * On write, WriteBrowserPlugins wraps each plugin's XML in its own extension element under the
 * given parent.
 */
using System;
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
  internal static class BrowserPluginLoader
  {
    #region BrowserPlugin
    /// <summary>
    /// The five decode helpers share one pattern. Each passes sourceConfiguration to the plugin
    /// constructor, assigns it again to SourceConfiguration, then appends the plugin to the
    /// subsystem's internal list. Nothing here checks for duplicates, so loading the same node
    /// twice adds two plugins.
    /// </summary>
    static void DecodeExplorerBarExtension(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
    {
      var browserPlugin = new ExplorerBarBrowserPluginExtension(node, xmlNsm, appVMasterDom, applicationsSubsystem, sourceConfiguration);
      browserPlugin.SourceConfiguration = sourceConfiguration;
      browserPluginsSubsystem.browserPlugins.Add(browserPlugin);
    }

    static void DecodeToolbarExtension(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
    {
      var browserPlugin = new ToolbarBrowserPluginExtension(node, xmlNsm, appVMasterDom, applicationsSubsystem, sourceConfiguration);
      browserPlugin.SourceConfiguration = sourceConfiguration;
      browserPluginsSubsystem.browserPlugins.Add(browserPlugin);
    }    

    static void DecodeBrowserHelperObjectExtension(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
    {
      var browserPlugin = new BrowserHelperObjectBrowserPluginExtension(node, xmlNsm, appVMasterDom, applicationsSubsystem, sourceConfiguration);
      browserPlugin.SourceConfiguration = sourceConfiguration;
      browserPluginsSubsystem.browserPlugins.Add(browserPlugin);
    }

    static void DecodeToolbarButtonMenuItemExtension(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
    {
      var browserPlugin = new ToolbarButtonMenuItemBrowserPluginExtension(node, xmlNsm, appVMasterDom, applicationsSubsystem, sourceConfiguration);
      browserPlugin.SourceConfiguration = sourceConfiguration;
      browserPluginsSubsystem.browserPlugins.Add(browserPlugin);
    }

    static void DecodeShortcutMenuExtension(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
    {
      var browserPlugin = new ShortcutMenuBrowserPluginExtension(node, xmlNsm, appVMasterDom, applicationsSubsystem, sourceConfiguration);
      browserPlugin.SourceConfiguration = sourceConfiguration;
      browserPluginsSubsystem.browserPlugins.Add(browserPlugin);
    }

    internal static void LoadBrowserPlugin(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
    {
      // SelectSingleNode takes only the first matching child, so each call loads at most one
      // plugin. A node with no BrowserPlugin child leaves the subsystem unchanged.
      var browserPluginNode = node.SelectSingleNode("appv1.1:BrowserPlugin", xmlNsm);
      if (browserPluginNode == null)
        return;
      // Only the attribute's presence is checked here. An empty Subcategory gets past this check
      // but then matches no case below.
      if (!XmlHelper.HasAttribute(browserPluginNode, "Subcategory"))
        throw new MissingAppxManifestAttributeException("Subcategory");
      // Matching is exact and case-sensitive. An unrecognised value adds nothing and raises no
      // error. Several manifest values map to differently named types: "ToolBand" to the toolbar
      // type, "BrowserExtension" to the toolbar-button/menu-item type, and "BrowserContextMenu" to
      // the shortcut-menu type.
      switch (XmlHelper.GetAttribute(browserPluginNode, "Subcategory", null))
      {
        case "ExplorerBar":
          DecodeExplorerBarExtension(browserPluginNode, xmlNsm, appVMasterDom, browserPluginsSubsystem, applicationsSubsystem, sourceConfiguration);
          break;
        case "ToolBand":
          DecodeToolbarExtension(browserPluginNode, xmlNsm, appVMasterDom, browserPluginsSubsystem, applicationsSubsystem, sourceConfiguration);
          break;
        case "BrowserHelperObject":
          DecodeBrowserHelperObjectExtension(browserPluginNode, xmlNsm, appVMasterDom, browserPluginsSubsystem, applicationsSubsystem, sourceConfiguration);
          break;
        case "BrowserExtension":
          DecodeToolbarButtonMenuItemExtension(browserPluginNode, xmlNsm, appVMasterDom, browserPluginsSubsystem, applicationsSubsystem, sourceConfiguration);
          break;
        case "BrowserContextMenu":
          DecodeShortcutMenuExtension(browserPluginNode, xmlNsm, appVMasterDom, browserPluginsSubsystem, applicationsSubsystem, sourceConfiguration);
          break;
      }
    }

    internal static void WriteBrowserPlugins(XmlNode parentElement, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, BrowserPluginsSubsystem browserPluginsSubsystem, ComSubsystem comSubsystem)
    {
      // Nothing is written if there is no browser plugin.
      if (browserPluginsSubsystem.BrowserPlugins.Count == 0)
        return;

      foreach (BrowserPluginExtension browserPluginExtension in browserPluginsSubsystem.BrowserPlugins)
      {
        // Each plugin gets its own AppV.BrowserPlugin wrapper tagged Version50Sp2, a later format
        // version than the Version50 used for file type association and capability extensions.
        var extensionElement = ManifestExtensionBase.CreateExtensionElement(xmlNsm, appVMasterDom, "AppV.BrowserPlugin", AppVFormatVersion.Version50Sp2, "appv");
        // The plugin is serialized with an empty string argument and attached as a fragment to its
        // wrapper. The wrapper is then appended to parentElement, so plugins are written in
        // collection order.
        var browserPluginNode = browserPluginExtension.ToXml("");
        XmlHelper.AppendFragmentToNode(extensionElement, browserPluginNode, null, true);
        XmlHelper.AppendFragmentToNode(parentElement, extensionElement, null, true);
      }
    }
    #endregion
  }
}
