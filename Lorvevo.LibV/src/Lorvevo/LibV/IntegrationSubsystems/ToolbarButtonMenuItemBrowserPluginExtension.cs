/*
 * Models a browser toolbar-button or menu-item extension, holding an optional 32-bit and an
 * optional 64-bit configuration on top of the shared browser-plugin state in the base class. The
 * internal constructor reads the required Id and any x86/x64 Location nodes from a manifest node.
 * ToXml extends the base export with a BrowserExtension element. Ordering, equality and hashing
 * are all computed from the serialized XML text, so every serialized field takes part in identity.
 * Cloning exports to XML, parses that XML back through the internal constructor and then copies
 * COM classes with a separate call.
 */
using System;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
  public class ToolbarButtonMenuItemBrowserPluginExtension : BrowserPluginExtension, IComparable<ToolbarButtonMenuItemBrowserPluginExtension>, IEquatable<ToolbarButtonMenuItemBrowserPluginExtension>, ICloneable
  {
    #region PrivateState

    /// <summary>
    /// 32-bit configuration.
    /// </summary>
    private ToolbarButtonMenuItemBrowserPluginConfiguration m_configuration32;

    /// <summary>
    /// Optional 64-bit configuration.
    /// </summary>
    private ToolbarButtonMenuItemBrowserPluginConfiguration m_configuration64;

    #endregion

    #region Constructors

    /// <summary>
    /// Sets only the package and plugin type. ToXml throws until Id holds a non-empty GUID.
    /// </summary>
    public ToolbarButtonMenuItemBrowserPluginExtension(AppVPackage package)
      : base(package, BrowserPluginType.ToolbarButtonOrMenuItem)
    {
    }

    /// <summary>
    /// Builds an instance from a manifest node. The package and source configuration are handed to
    /// the base constructor before this type's own children are read.
    /// </summary>
    internal ToolbarButtonMenuItemBrowserPluginExtension(XmlNode node, XmlNamespaceManager xmlNsm, AppVPackage package, ApplicationsSubsystem applicationsSubsystem, String sourceConfiguration = null)
      : base(node, xmlNsm, package, applicationsSubsystem, BrowserPluginType.ToolbarButtonOrMenuItem, sourceConfiguration)
    {
      // Find and initialize...
      XmlNode classIdNode = node.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserExtension/appv1.1:Id", xmlNsm);
      // Id is mandatory, so the node is rejected before any configuration is parsed.
      if (classIdNode == null)
        throw new MissingAppxManifestElementException("Id");
      this.Id = new ComGuid(classIdNode.InnerText);

      // Enumerate architectures to find configurations.
      XmlNode locationNode32 = node.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserExtension/appv1.1:Location/appv1.1:x86", xmlNsm);
      // Each architecture is optional. An absent x86 or x64 node leaves that configuration null,
      // and ToXml then leaves it out.
      if (locationNode32 != null)
        this.Configuration32 = new ToolbarButtonMenuItemBrowserPluginConfiguration(package, locationNode32, xmlNsm);

      XmlNode locationNode64 = node.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserExtension/appv1.1:Location/appv1.1:x64", xmlNsm);
      if (locationNode64 != null)
        this.Configuration64 = new ToolbarButtonMenuItemBrowserPluginConfiguration(package, locationNode64, xmlNsm);
    }

    #endregion Constructors

    #region PublicProperties
    public ToolbarButtonMenuItemBrowserPluginConfiguration Configuration32
    {
      get
      {
        return this.m_configuration32;
      }
      set
      {
        this.m_configuration32 = value;
      }
    }

    public ToolbarButtonMenuItemBrowserPluginConfiguration Configuration64
    {
      get
      {
        return this.m_configuration64;
      }
      set
      {
        this.m_configuration64 = value;
      }
    }

    #endregion

    #region IComparable<ToolbarButtonMenuItemBrowserPluginExtension> Interface

    /// <summary>
    /// Serializes with an empty prefix. This text is the key for CompareTo, Equals and GetHashCode,
    /// so any change to ToXml changes identity as well.
    /// </summary>
    internal string ToXmlString()
    {
      return this.ToXml("").OuterXml;
    }

    internal override XmlNode ToXml(string prefixApplicationNamespace = "appvsp2")
    {
      XmlElement exportRoot = (XmlElement)base.ToXml(prefixApplicationNamespace);

      // Looks up the Registration element that the base export produced, using the package's
      // namespace manager, and appends BrowserExtension beneath it.
      XmlNode registration = exportRoot.SelectSingleNode("appvsp2:Registration", this.GetPackage().GetAttachedData());

      // Register the type...
      XmlElement browserExtensionNode = this.GetPackage().AppendElement("BrowserExtension", registration, null, "appv");

      // An empty GUID is rejected rather than written, because the parsing constructor requires an
      // Id element.
      if (this.Id.IsEmptyGuid)
        throw new AppExtensionEncodingException("ToolbarButtonMenuItemBrowserPluginExtension requires a valid id!");
      XmlHelper.SetInnerText(this.GetPackage().AppendElement("Id", browserExtensionNode, null, "appv"), Id.ToString());

      // Location is written only when at least one configuration exists. For example, if only
      // Configuration64 is set, Location holds just the x64 child.
      if (this.Configuration32 != null || this.Configuration64 != null)
      {
        XmlElement locationNode = this.GetPackage().AppendElement("Location", browserExtensionNode, null, "appv");
        if (this.Configuration32 != null)
          XmlHelper.AppendFragmentToNode(locationNode, this.Configuration32.ToXmlNode(BrowserPluginBitness.Bitness32, "appvsp2"), null, true);
        if (this.Configuration64 != null)
          XmlHelper.AppendFragmentToNode(locationNode, this.Configuration64.ToXmlNode(BrowserPluginBitness.Bitness64, "appvsp2"), null, true);
      }

      return exportRoot;
    }
    #endregion

    #region IEquatable<ToolbarButtonMenuItemBrowserPluginExtension> Interface

    public bool Equals(ToolbarButtonMenuItemBrowserPluginExtension other)
    {
      return (CompareTo(other) == 0);
    }

    /// <summary>
    /// Both sides are serialized again on every call and compared with invariant-culture rules, so
    /// sorting large lists repeats the full XML export.
    /// </summary>
    public int CompareTo(ToolbarButtonMenuItemBrowserPluginExtension other)
    {
      return String.Compare(this.ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
    }

    #endregion

    #region ICloneable

    public ToolbarButtonMenuItemBrowserPluginExtension Clone()
    {
      return ((ICloneable) this).Clone() as ToolbarButtonMenuItemBrowserPluginExtension;
    } 

    object ICloneable.Clone()
    {
      // Round-trips through XML, reusing this package, its namespace manager and the same source
      // configuration, so the result shares no configuration objects with this one.
      var exportedXml = ToXml("");
      var clonedElement = new ToolbarButtonMenuItemBrowserPluginExtension(exportedXml, this.GetPackage().GetAttachedData(), this.GetPackage(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem.Internal, SourceConfiguration);
 
      // Clone COM classes.
      this.CloneComClasses(clonedElement);

      return clonedElement;
    }

    #endregion
    /// <summary>
    /// The hash is derived from the same XML text, so changing Id or a configuration changes it.
    /// Mutating an instance while it sits in a hashed collection leaves it unreachable by lookup.
    /// </summary>
    public override int GetHashCode()
    {
      return ToXmlString().GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if (!(obj is ToolbarButtonMenuItemBrowserPluginExtension))
        return false;
      return Equals((ToolbarButtonMenuItemBrowserPluginExtension) obj);
    }
  }
}
