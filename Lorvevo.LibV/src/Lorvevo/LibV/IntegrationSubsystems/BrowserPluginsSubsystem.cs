/*
 * Holds one list of browser plugin extensions per subsystem instance and lets callers change it
 * only through Add and Remove, which copy plugins in and find them by equality to take them out.
 * Add picks the Clone of the concrete plugin subclass from the PluginType value, so each stored
 * item is a copy of the caller's object rather than the object itself. Enabled is hidden with new
 * and always reads true, and setting it throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class BrowserPluginsSubsystem : PackageExtensionSubsystemsBase<BrowserPluginExtension> {
        /// <summary>
        /// Owned by this subsystem; BrowserPlugins wraps it in a new read-only view on every get,
        /// so that view reflects later changes but cannot modify the list.
        /// </summary>
        internal IList<BrowserPluginExtension> browserPlugins;

        /// <summary>
        /// Browser plugins subsystem cannot be disabled or enabled.
        /// </summary>
        /// <value><c>true</c> in all cases.</value>
        /// <exception cref="System.InvalidOperationException">Browser plugins subsystem cannot be enabled or disabled.</exception>
        public new bool Enabled
        {
            get { return true; }
            set { throw new InvalidOperationException("Browser plugins subsystem cannot be enabled or disabled."); }
        }

        /// <summary>
        /// Returns a collection of <see cref="BrowserPluginExtension" /> objects representing each browser plugin in
        /// the subsystem.
        /// </summary>
        /// <remarks>
        /// You cannot add or remove browser plugins directly. To do that you need to use <see cref="Add" /> or
        /// <see cref="Remove" /> methods
        /// of this class.
        /// </remarks>
        public ReadOnlyCollection<BrowserPluginExtension> BrowserPlugins { get { return new ReadOnlyCollection<BrowserPluginExtension>(browserPlugins); } }

        /// <inheritdoc />
        internal BrowserPluginsSubsystem(AppVPackage package, string configuration) : base(package, configuration) {
            // 10 is only the starting capacity; the list grows past it as needed.
            browserPlugins = new List<BrowserPluginExtension>(10);
        }

        internal void EncodeManifest(XmlNode node, XmlNamespaceManager ns) {
            if (!Enabled)
            {
                var sub = GetPackage().AppendElement("BrowserPlugins", null, GetPackage().GetNamespaceMap()["appvsp2"], "appv");
                base.EncodeConfiguration(sub, ns);
                XmlHelper.InsertAfter(node, sub, null, true);
            }
        }

        /// <inheritdoc />
        public override BrowserPluginExtension Add(BrowserPluginExtension extension) {
            if (extension == null)
                return null;

            // Contains relies on the extension's equality, so when an equal plugin is already held
            // the caller's own object is returned and no copy is stored.
            if (browserPlugins.Contains(extension))
                return extension;

            BrowserPluginExtension clone = null;

            // Each case casts to the subclass matching PluginType before cloning; an extension
            // whose runtime type disagrees with its PluginType makes the cast throw
            // InvalidCastException.
            switch (extension.PluginType)
            {
                case BrowserPluginType.BrowserHelperObject:
                    clone = ((BrowserHelperObjectBrowserPluginExtension)extension).Clone();
                    break;
                case BrowserPluginType.ExplorerBar:
                    clone = ((ExplorerBarBrowserPluginExtension)extension).Clone();
                    break;
                case BrowserPluginType.ShortcutMenu:
                    clone = ((ShortcutMenuBrowserPluginExtension)extension).Clone();
                    break;
                case BrowserPluginType.Toolbar:
                    clone = ((ToolbarBrowserPluginExtension)extension).Clone();
                    break;
                case BrowserPluginType.ToolbarButtonOrMenuItem:
                    clone = ((ToolbarButtonMenuItemBrowserPluginExtension)extension).Clone();
                    break;
            }

            browserPlugins.Add(clone);
            return clone;
        }

        /// <inheritdoc />
        public override void Remove(BrowserPluginExtension extension) {
            if (extension == null)
                return;

            BrowserPluginExtension existing = null;
            // Matching uses Equals, so the caller may pass any equal object; the stored instance
            // found here is the one removed.
            foreach (var browserPlugin in BrowserPlugins)
            {
                if (browserPlugin.Equals(extension))
                {
                    existing = browserPlugin;
                    break;
                }
            }

            // An extension that is not held leaves the list unchanged.
            if (existing == null)
                return;

            browserPlugins.Remove(existing);
        }
    }
}
