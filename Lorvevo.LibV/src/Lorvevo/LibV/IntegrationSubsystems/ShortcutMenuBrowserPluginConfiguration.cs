using System;
using System.Globalization;
using System.Xml;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
  /// <summary>
  ///     A class containing properties used to configure the browser helper plugin registered in association with a COM
  ///     executable.
  /// </summary>
  public class ShortcutMenuBrowserPluginConfiguration : AppVPackageObjectBase
  {
    #region Public Properties

    /// <summary>
    ///     Represents the target of the browser helper plugin.
    /// </summary>
    public ParseableString Target { get; private set; }

    /// <summary>
    ///     The targeting context for this shortcut menu handler.
    /// </summary>
    public ShortcutMenuBrowserPluginContext? Context { get; set; }

    /// <summary>
    ///     If provided, 'true' if the target page is shown like a modal dialog, otherwise 'false'.
    /// </summary>
    public bool? RunLikeShowModalDialog { get; set; }

    /// <summary>
    ///     Whether the plugin is registered. Defaults to 'true'.
    /// </summary>
    public bool Register { get; set; }

    #endregion

    /// <summary>
    ///     Constructor
    /// </summary>
    public ShortcutMenuBrowserPluginConfiguration(AppVPackage package)
    {
      SetPackage(package);
      Register = true;
      Target = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
      Context = ShortcutMenuBrowserPluginContext.Default;
    }

    internal ShortcutMenuBrowserPluginConfiguration(AppVPackage parent, XmlNode node, XmlNamespaceManager nsmgr) : this(parent)
    {
      var target = node.SelectSingleNode("appv1.1:Target", nsmgr);
      if (target != null)
      {
        Target.Encoded = target.InnerText;
      }

      var flags = node.SelectSingleNode("appv1.1:Flags", nsmgr);
      if (flags != null)
      {
        uint overrideNumber = 0;
        if (uint.TryParse(flags.InnerText, out overrideNumber))
        {
          RunLikeShowModalDialog = (overrideNumber == 1);
        }
      }

      var context = node.SelectSingleNode("appv1.1:Contexts", nsmgr);
      if (context != null)
      {
        uint contextId = 0;
        if (!uint.TryParse(context.InnerText, out contextId))
        {
          throw new InvalidAppxManifestElementDataException("appv:Contexts", context.InnerText);
        }

        Context = (ShortcutMenuBrowserPluginContext)contextId;
      }

      if (XmlHelper.HasAttribute(node, "Register"))
      {
        bool register;
        if (!bool.TryParse(XmlHelper.GetAttribute(node, "Register", null), out register))
        {
          throw new InvalidAppxManifestAttributeDataException("Register", XmlHelper.GetAttribute(node, "Register", null));
        }

        Register = register;
      }
    }
    /// <summary>
    ///     Builds the x86 or x64 element of this configuration.
    /// </summary>
    internal XmlNode BuildXmlNode(BrowserPluginBitness bitness, string alternateNamespace = "appvsp2")
    {
      var bitSpecificNode = GetPackage().AppendElement((bitness == BrowserPluginBitness.X86) ? "x86" : "x64", null,
                                                   GetPackage().GetNamespaceMap()[alternateNamespace],
                                                   "appv");
      
      XmlHelper.SetAttribute(bitSpecificNode, "Register", Register ? "true" : "false", null);

      if (!Target.IsNull)
      {
        var targetNode = GetPackage().AppendElement("Target", bitSpecificNode, null, "appv");

        targetNode.InnerText = Target.Encoded;
      }

      if (Context != null)
      {
        var contextNode = GetPackage().AppendElement("Contexts", bitSpecificNode, null, "appv");

        contextNode.InnerText = ((uint)Context.Value).ToString(CultureInfo.InvariantCulture);
      }

      if (RunLikeShowModalDialog != null)
      {
        if (RunLikeShowModalDialog == true)
        {
          var flagsNode = GetPackage().AppendElement("Flags", bitSpecificNode, null, "appv");
          flagsNode.InnerText = "1";
        }
      }
      return bitSpecificNode;
    }
  }
}
