/*
 * Represents one side-by-side assembly declared in a package manifest and converts it to and from
 * the SxSAssembly XML element. The XML constructor reads the required Name, Version, ManifestFile,
 * Type and PayloadFiles children and throws when any is absent. An unknown type or architecture
 * value is logged instead. ToXmlNode writes the data back through the owning package, and Clone
 * round-trips through it to build a copy tied to a chosen configuration. Ordinary comparison,
 * equality and hashing look only at Name, while CompareToExact and EqualsExact compare the whole
 * serialized XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
  public class SxSAssemblyExtension : AppVExtensionItem, IComparable<SxSAssemblyExtension>, IEquatable<SxSAssemblyExtension>, ICloneable
  {
    #region PrivateState

    /// <summary>
    /// Payload files of the SxS Assembly.
    /// </summary>
    private IList<ParseableString> m_files;

    /// <summary>
    /// Unqualified SxS Assembly name.
    /// </summary>
    private String m_sxsAssemblyName;
    private SxSAssemblyType m_type;
    private String m_language;
    /// <summary>
    /// Null means no ProcessorArchitecture element is written, and it stays null when the element
    /// is missing or holds an unrecognised value.
    /// </summary>
    private Nullable<SxSAssemblyArchitecture> m_architecture;
    private String m_version;
    /// <summary>
    /// Null is written as an empty PublicKeyToken element.
    /// </summary>
    private String m_publicKeyToken;
    /// <summary>
    /// Created empty by the public constructor; the XML constructor fills it from ManifestFile.
    /// </summary>
    private ParseableString m_manifestPath;

    #endregion

    #region PublicProperties

    /// <summary>
    /// The files that provide the SxS payload.
    /// </summary>
    public IList<ParseableString> Files
    {
      // Callers cannot replace the list, only change the one the constructor creates through the
      // getter.
      private set { this.m_files = value; }
      get { return this.m_files; }
    }

    public String Name
    {
      set { this.m_sxsAssemblyName = value; }
      get { return this.m_sxsAssemblyName; }
    }

    public SxSAssemblyType Type
    {
      set { this.m_type = value; }
      get { return this.m_type; }
    }

    public String Language
    {
      set { this.m_language = value; }
      get { return this.m_language; }
    }

    public Nullable<SxSAssemblyArchitecture> Architecture
    {
      set { this.m_architecture = value; }
      get { return this.m_architecture; }
    }

    public String Version
    {
      set { this.m_version = value; }
      get { return this.m_version; }
    }

    public String PublicKeyToken
    {
      set { this.m_publicKeyToken = value; }
      get { return this.m_publicKeyToken; }
    }

    public ParseableString ManifestPath
    {
      private set { this.m_manifestPath = value; }
      get { return this.m_manifestPath; }
    }

    #endregion

    #region IComparable<SxSAssemblyExtension> interface

    /// <summary>
    /// Canonical XML text used for exact comparison.
    /// </summary>
    internal new String GetPackage()
    {
      // Serializes with the default appv1.1 prefix, so the text reflects every written field,
      // including the order of the payload files.
      var node = this.ToXmlNode();
      return node.OuterXml;
    }

    /// <summary>
    /// Builds the element through the owning package. The root element takes the namespace mapped
    /// to sxsAssemblyPrefix, and its children get the appv prefix with no explicit namespace. The
    /// children are written in this order: PayloadFiles, Name, Type, optional Language, optional
    /// ProcessorArchitecture, Version, PublicKeyToken, ManifestFile.
    /// </summary>
    internal XmlNode ToXmlNode(string sxsAssemblyPrefix = "appv1.1")
    {
      var sxsAssemblyNode = base.GetPackage().AppendElement("SxSAssembly", null, base.GetPackage().GetNamespaceMap()[sxsAssemblyPrefix], "appv1.1");

      var filesListNode = base.GetPackage().AppendElement("PayloadFiles", sxsAssemblyNode, null, "appv");
      foreach (var fileEntry in Files)
      {
        var fileEntryNode = base.GetPackage().AppendElement("File", filesListNode, null, "appv");
        fileEntryNode.InnerText = fileEntry.Encoded;
      }

      base.GetPackage().AppendElement("Name", sxsAssemblyNode, null, "appv").InnerText = Name;

      // Only Win32 and Win32Policy produce a Type element, and the reading constructor requires
      // one.
      switch (Type)
      {
        case SxSAssemblyType.Win32:
          base.GetPackage().AppendElement("Type", sxsAssemblyNode, null, "appv").InnerText = "win32";
          break;
        case SxSAssemblyType.Win32Policy:
          base.GetPackage().AppendElement("Type", sxsAssemblyNode, null, "appv").InnerText = "win32-policy";
          break;
      }

      // Null and empty languages are both left out.
      if (!String.IsNullOrEmpty(Language))
      {
        base.GetPackage().AppendElement("Language", sxsAssemblyNode, null, "appv").InnerText = Language;
      } 

      if (Architecture != null)
      {
        // The enum name is lowercased, so Amd64 becomes amd64 and IA64 becomes ia64, which are the
        // spellings the constructor accepts.
        base.GetPackage().AppendElement("ProcessorArchitecture", sxsAssemblyNode, null, "appv").InnerText = Architecture.ToString().ToLowerInvariant();
      }
      base.GetPackage().AppendElement("Version", sxsAssemblyNode, null, "appv").InnerText = Version;

      // The element is written even for a null token, with empty text.
      base.GetPackage().AppendElement("PublicKeyToken", sxsAssemblyNode, null, "appv").InnerText = PublicKeyToken ?? String.Empty;
      base.GetPackage().AppendElement("ManifestFile", sxsAssemblyNode, null, "appv").InnerText = ManifestPath.Encoded;

      return sxsAssemblyNode;
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Binds the item to its package before creating the manifest path and payload list that use
    /// it; the list starts empty with room for two entries.
    /// </summary>
    public SxSAssemblyExtension(AppVPackage package)
    {
      this.SetPackage(package);
      // The path starts with no value in the virtual filesystem context.
      this.m_manifestPath = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
      this.m_files = new List<ParseableString>(2);
    }

    /// <summary>
    /// The chained constructor runs first, so ManifestPath and Files already exist when the child
    /// elements are read.
    /// </summary>
    internal SxSAssemblyExtension(AppVPackage package, XmlNode sxsAssemblyNode, XmlNamespaceManager xmlNsm, String sourceConfiguration = null)
      : this(package)
    {
      // Stays null when no configuration is given.
      this.SourceConfiguration = sourceConfiguration;

      // Find properties.
      var sxsAssemblyNameNode = sxsAssemblyNode.SelectSingleNode("appv1.1:Name", xmlNsm);
      if (sxsAssemblyNameNode == null)
        throw new MissingAppxManifestElementException("appv1.1:Name");
      this.m_sxsAssemblyName = sxsAssemblyNameNode.InnerText;

      var sxsAssemblyVersionNode = sxsAssemblyNode.SelectSingleNode("appv1.1:Version", xmlNsm);
      if (sxsAssemblyVersionNode == null)
        throw new MissingAppxManifestElementException("appv1.1:Version");
      this.m_version = sxsAssemblyVersionNode.InnerText;

      var sxsAssemblyManifestPathNode = sxsAssemblyNode.SelectSingleNode("appv1.1:ManifestFile", xmlNsm);
      if (sxsAssemblyManifestPathNode == null)
        throw new MissingAppxManifestElementException("appv1.1:ManifestFile");
      // Sets the text on the path object made by the chained constructor instead of replacing that
      // object.
      ManifestPath.Encoded = sxsAssemblyManifestPathNode.InnerText;

      var sxsAssemblyTypeNode = sxsAssemblyNode.SelectSingleNode("appv1.1:Type", xmlNsm);
      if (sxsAssemblyTypeNode == null)
        throw new MissingAppxManifestElementException("appv1.1:Type");

      // Matching is exact and case-sensitive, so text such as Win32 is only logged and leaves Type
      // at its default value.
      switch (sxsAssemblyTypeNode.InnerText)
      {
        case "win32":
          this.Type = SxSAssemblyType.Win32;
          break;
        case "win32-policy":
          this.Type = SxSAssemblyType.Win32Policy;
          break;
        default:
          InternalLogStore.Record(new DecodingException(String.Format("Unknown SxS type in AppxManifest {0}", sxsAssemblyTypeNode.InnerText)));
          break;
      }
      
      // Find optional properties.
      var sxsAssemblyLanguageNode = sxsAssemblyNode.SelectSingleNode("appv1.1:Language", xmlNsm);
      if (sxsAssemblyLanguageNode != null)
        Language = sxsAssemblyLanguageNode.InnerText;
      
      var sxsAssemblyPublicKeyTokenNode = sxsAssemblyNode.SelectSingleNode("appv1.1:PublicKeyToken", xmlNsm);
      if (sxsAssemblyPublicKeyTokenNode != null)
        PublicKeyToken = sxsAssemblyPublicKeyTokenNode.InnerText;
      
      var sxsAssemblyArchitectureNode = sxsAssemblyNode.SelectSingleNode("appv1.1:ProcessorArchitecture", xmlNsm);
      if (sxsAssemblyArchitectureNode != null)
      {
        // Any other value, for example x64, is logged and leaves Architecture null.
        switch (sxsAssemblyArchitectureNode.InnerText)
        {
          case "x86":
            Architecture = SxSAssemblyArchitecture.X86;
            break;
          case "amd64":
            Architecture = SxSAssemblyArchitecture.Amd64;
            break;
          case "ia64":
            Architecture = SxSAssemblyArchitecture.IA64;
            break;
          default:
            InternalLogStore.Record(new DecodingException(String.Format("Unknown SxS architecture in AppxManifest {0}", sxsAssemblyArchitectureNode.InnerText)));
            break;
        }
      }
      
      // Find components.
      var sxsAssemblyFilesNode = sxsAssemblyNode.SelectSingleNode("appv1.1:PayloadFiles", xmlNsm);
      // PayloadFiles is required but may have no children.
      if (sxsAssemblyFilesNode == null)
        throw new MissingAppxManifestElementException("appv1.1:PayloadFiles");
      foreach (XmlNode payloadNode in sxsAssemblyFilesNode.ChildNodes)
      {
        // Only children whose local name is File become payload entries; other children, including
        // comments, are skipped.
        switch (payloadNode.LocalName)
        {
          case "File":
            Files.Add(new ParseableString(payloadNode.InnerText, true, package, ParseContext.VirtualFilesystem));
            break;
        }
      }
    }
    #endregion

    /// <summary>
    /// Decodes the first SxSAssembly child of root and adds it to the subsystem's sxsAssemblies
    /// collection; when the element is missing it throws before anything is added.
    /// </summary>
    internal static void LoadSxSAssembly(XmlNode root, XmlNamespaceManager xmlNsm, AppVPackage appVMasterDom, SxSAssemblyExtensionsSubsystem sxsAssemblySubsystem, String sourceConfiguration = null)
    {
      var sxsAssemblyNode = root.SelectSingleNode("appv1.1:SxSAssembly", xmlNsm);
      if (sxsAssemblyNode == null)
        throw new MissingAppxManifestElementException("appv1.1:SxSAssembly");
      var decodedElement = new SxSAssemblyExtension(appVMasterDom, sxsAssemblyNode, xmlNsm, sourceConfiguration);
      sxsAssemblySubsystem.sxsAssemblies.Add(decodedElement);
    }

    #region IEquatable<SxSAssemblyExtension> Members

    /// <summary>
    /// Orders by Name using invariant-culture comparison, and a null other sorts first. Two items
    /// with the same name compare equal even when every other field differs.
    /// </summary>
    int IComparable<SxSAssemblyExtension>.CompareTo(SxSAssemblyExtension other)
    {
      if (other == null)
        return 1;
      return String.Compare(Name, other.Name, StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Equality follows CompareTo, so it checks the name only and agrees with GetHashCode.
    /// </summary>
    bool IEquatable<SxSAssemblyExtension>.Equals(SxSAssemblyExtension other)
    {
      return ((IComparable<SxSAssemblyExtension>)this).CompareTo(other) == 0;
    }

    /// <summary>
    /// Compares the full serialized XML from GetPackage. other must not be null, because its
    /// GetPackage is called directly.
    /// </summary>
    public int CompareToExact(SxSAssemblyExtension other)
    {
      return String.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
    }

    public bool EqualsExact(SxSAssemblyExtension other)
    {
      return CompareToExact(other) == 0;
    }
    #endregion

    #region ICloneable Members
    /// <summary>
    /// Copies by serializing to XML and parsing the result back against the same package, using the
    /// namespace manager from GetAttachedData. A non-empty target configuration must already be
    /// loaded, while null or empty skips that check.
    /// </summary>
    public SxSAssemblyExtension Clone(String targetConfiguration)
    {
      if (!String.IsNullOrEmpty(targetConfiguration) && !base.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
        throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
      var exportedXml = ToXmlNode("appv1.1");
      return new SxSAssemblyExtension(base.GetPackage(), exportedXml, base.GetPackage().GetAttachedData(), targetConfiguration);
    }

    object ICloneable.Clone()
    {
      // The copy keeps this item's source configuration.
      return Clone(SourceConfiguration);
    }
    #endregion

    public override int GetHashCode()
    {
      // Uses the same invariant-culture comparison as CompareTo, so equal names give equal hashes;
      // a null Name hashes to 0.
      return Name == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Name);
    }

    public override bool Equals(object obj)
    {
      // Objects of any other type, and null, are never equal to this item.
      if (!(obj is SxSAssemblyExtension))
        return false;
      return ((IEquatable<SxSAssemblyExtension>)this).Equals((SxSAssemblyExtension)obj);
    }
  }
}
