/*
 * Models one COM class registration in an App-V package and converts it between manifest XML and
 * objects. The parsing constructor walks the children of a Class element. It sets simple
 * properties directly. It gathers cross-references (ProgIds, type library, AppId, conversion and
 * treat-as targets) as raw text in a ComRegistrationRecord, which it stores as attached data.
 * ToXmlNode writes the properties back in a fixed element order. Equality, ordering and hashing
 * use only Id and Bitness, while the Exact methods compare the full XML. Clone round-trips through
 * XML, then rewires related objects: it reuses ones already in the target configuration's maps and
 * adds newly cloned AppIds, type libraries and classes to those maps.
 */
using System;
using System.Xml;
using System.Linq;
using System.Globalization;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using System.Collections.Generic;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
  /// <summary>
  /// Every instance is bound to a package by the public constructor. ToXmlNode and Clone rely on
  /// that package for element creation, namespaces, the format version and the registration maps.
  /// </summary>
  public class ComClass : ComExtensionObjectBase, IComparable<ComClass>, IEquatable<ComClass>, ICloneable
  {
    public bool IsExternalToAppVPackage { get; set; }
    /// <summary>
    /// Joins Id and Bitness with a comma, so an Id rendering as G with Bitness Classic32 gives
    /// "G,Classic32". CompareTo, both Equals methods and GetHashCode all use this key, so two
    /// instances with the same Id and Bitness are equal even when every other property differs.
    /// </summary>
    internal string BuildSortKey() { return string.Join(",", Id.ToString(), Bitness.ToString()); }

    public ComGuid Id { get; set; }
    public ComPlatform Bitness { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Like InprocHandler, DefaultIcon and ToolboxBitmap, this wrapper is created once by the
    /// constructor and never replaced. Callers change its Encoded text, which is what is read from
    /// and written to XML.
    /// </summary>
    public ParseableString DisplayName { get; private set; }
    public string ShortDisplayName { get; set; }
    public string ApplicationName { get; set; }
    public string Version { get; set; }
    public string DefaultExtension { get; set; }
    public ParseableString InprocHandler { get; private set; }
    public ComLocalServer LocalServer { get; set; }
    public ComInprocServer InprocServer { get; set; }
    /// <summary>
    /// Only the Id is written out. Parsing puts the TypeLibraryId text in the attached record's
    /// ClassGuid rather than setting this property.
    /// </summary>
    public ComTypeLibrary TypeLibrary { get; set; }
    public ComConversionInformation Conversion { get; set; }
    public ComDataFormatInformation DataFormats { get; set; }
    /// <summary>
    /// Written as its Name only. On parse the ProgId text goes to the attached record's Title, not
    /// back into this property.
    /// </summary>
    public ProgrammaticIdentifier ProgId { get; set; }
    /// <summary>
    /// Written as its Name. On parse the text goes to the attached record's Summary.
    /// </summary>
    public ProgrammaticIdentifier VersionIndependentProgId { get; set; }
    public ParseableString DefaultIcon { get; private set; }
    /// <summary>
    /// For these three nullable flags, null means the element is omitted on write. A flag also
    /// stays null when its element is empty on read, except ActiveXControl, where empty text is
    /// rejected.
    /// </summary>
    public bool? IsInsertable { get; set; }
    public bool? IsActiveXControl { get; set; }
    public bool? DisableRunningInLowIntegrityLevel { get; set; }
    public ComOleMiscStatus MiscStatus { get; set; }
    /// <summary>
    /// The four lists start empty and are never replaced, so Count checks need no null test. An
    /// empty list produces no wrapper element.
    /// </summary>
    public IList<OleVerb> Verbs { get; private set; }
    public IList<ComClassInterface> SupportedInterfaces { get; private set; }
    /// <summary>
    /// The three class references are written as the target's Id. Parsing records that Id in the
    /// attached record: AutoConvertTo as InterfaceGuid, AutoTreatAs as CategoryGuid and TreatAs as
    /// TypeLibGuid. Clone resolves them through the class map for the matching bitness.
    /// </summary>
    public ComClass AutoConvertTo { get; set; }
    public ComClass AutoTreatAs { get; set; }
    public ComClass TreatAs { get; set; }
    /// <summary>
    /// Written as its Id in upper case when present, otherwise as its Name. Parsing keeps the
    /// upper-cased text in the attached record's Token.
    /// </summary>
    public AppId AppId { get; set; }
    public ParseableString ToolboxBitmap { get; private set; }
    /// <summary>
    /// Written as the unsigned decimal of the enum value. Any UInt32 read from IPersistStorageType
    /// is cast without checking that it names a defined member.
    /// </summary>
    public ObjectEmbeddingType? EmbeddingType { get; set; }
    public string MainPartContentType { get; set; }
    /// <summary>
    /// This list, FullPageMimeTypes and ShellInstanceObject are written only when the package
    /// format version is at least v5_Dash_2, although the parser reads them regardless.
    /// </summary>
    public IList<ComComponentCategory> ImplementedCategories { get; private set; }
    public IList<ComActiveXFullPageInformation> FullPageMimeTypes { get; private set; }
    public ComShellInstanceObjectInformation ShellInstanceObject { get; set; }

    /// <summary>
    /// Returns the text of the full serialized Class element. Because CompareToExact compares these
    /// strings, any property ToXmlNode writes affects exact equality, and properties it never
    /// writes, such as Bitness or IsExternalToAppVPackage, do not.
    /// </summary>
    internal string GetAttachedData()
    {
      return ToXmlNode().OuterXml;
    }

    /// <summary>
    /// Creates the Class element in the namespace mapped to defaultPrefix and adds children in a
    /// fixed order, skipping each property that is null or empty. That order is the output order,
    /// so moving a block changes both the XML produced and the text CompareToExact compares.
    /// </summary>
    internal XmlNode ToXmlNode(string defaultPrefix = "appv")
    {
      XmlElement e = GetPackage().AppendElement("Class", null, GetPackage().GetNamespaceMap()[defaultPrefix], "appv");
      // ClassId is the one child written unconditionally.
      GetPackage().AppendElement("ClassId", e, null, "appv").InnerText = Id.ToString();
      if (Name != null)
      {
        GetPackage().AppendElement("Name", e, null, "appv").InnerText = Name;
      }
      if (ProgId != null)
      {
        GetPackage().AppendElement("ProgId", e, null, "appv").InnerText = ProgId.Name;
      }
      if (VersionIndependentProgId != null)
      {
        GetPackage().AppendElement("VersionIndependentProgId", e, null, "appv").InnerText = VersionIndependentProgId.Name;
      }
      if (TypeLibrary != null)
      {
        GetPackage().AppendElement("TypeLibraryId", e, null, "appv").InnerText = TypeLibrary.Id.ToString();
      }
      // The wrapper always exists from the constructor, so only its text is tested.
      if (!string.IsNullOrEmpty(InprocHandler.Encoded))
      {
        GetPackage().AppendElement("InprocHandler", e, null, "appv").InnerText = InprocHandler.Encoded;
      }
      if (InprocServer != null)
      {
        e.AppendChild(InprocServer.ToXml(defaultPrefix));
      }
      if (LocalServer != null)
      {
        e.AppendChild(LocalServer.ToXml(defaultPrefix));
      }
      if (IsActiveXControl != null)
      {
        // Booleans are written lower-case, as "true" or "false", which bool.Parse accepts when the
        // element is read back.
        GetPackage().AppendElement("ActiveXControl", e, null, "appv").InnerText = IsActiveXControl.Value.ToString().ToLowerInvariant();
      }
      if (!string.IsNullOrEmpty(DisplayName.Encoded))
      {
        GetPackage().AppendElement("DisplayName", e, null, "appv").InnerText = DisplayName.Encoded;
      }
      if (!string.IsNullOrEmpty(ShortDisplayName))
      {
        GetPackage().AppendElement("ShortDisplayName", e, null, "appv").InnerText = ShortDisplayName;
      }
      if (!string.IsNullOrEmpty(ApplicationName))
      {
        GetPackage().AppendElement("ApplicationName", e, null, "appv").InnerText = ApplicationName;
      }
      if (Conversion != null)
      {
        // A Conversion whose two lists are both empty writes nothing, so reparsing the result
        // leaves Conversion null.
        if (Conversion.ReadAndWritable.Count > 0 || Conversion.Readable.Count > 0)
        {
          e.AppendChild(Conversion.ToXml(defaultPrefix));
        }
      }
      if (DataFormats != null)
      {
        e.AppendChild(DataFormats.ToXml(defaultPrefix));
      }
      if (!string.IsNullOrEmpty(DefaultIcon.Encoded))
      {
        GetPackage().AppendElement("DefaultIcon", e, null, "appv").InnerText = DefaultIcon.Encoded;
      }
      if (IsInsertable != null)
      {
        GetPackage().AppendElement("InsertableObject", e, null, "appv").InnerText = IsInsertable.Value.ToString().ToLowerInvariant();
      }
      if (MiscStatus != null)
      {
        e.AppendChild(MiscStatus.WriteXml(defaultPrefix));
      }
      if (Verbs.Count > 0)
      {
        XmlElement xml = GetPackage().AppendElement("Verbs", e, null, "appv");
        foreach (OleVerb verb in Verbs)
        {
          xml.AppendChild(verb.ToXmlNode(defaultPrefix));
        }
      }
      if (!string.IsNullOrEmpty(DefaultExtension))
      {
        GetPackage().AppendElement("DefaultExtension", e, null, "appv").InnerText = DefaultExtension;
      }
      if (AutoConvertTo != null)
      {
        GetPackage().AppendElement("AutoConvertTo", e, null, "appv").InnerText = AutoConvertTo.Id.ToString();
      }
      if (AutoTreatAs != null)
      {
        GetPackage().AppendElement("AutoTreatAs", e, null, "appv").InnerText = AutoTreatAs.Id.ToString();
      }
      // Unlike the other encoded strings, this one is skipped only when null; an empty value still
      // produces an empty ToolboxBitmap32 element.
      if (ToolboxBitmap.Encoded != null)
      {
        GetPackage().AppendElement("ToolboxBitmap32", e, null, "appv").InnerText = ToolboxBitmap.Encoded;
      }
      if (!string.IsNullOrEmpty(Version))
      {
        GetPackage().AppendElement("Version", e, null, "appv").InnerText = Version;
      }
      if (EmbeddingType != null)
      {
        // The enum is cast to UInt32 and formatted with the invariant culture, so a value of 2 is
        // written as "2", matching the UInt32.TryParse used on read.
        GetPackage().AppendElement("IPersistStorageType", e, null, "appv").InnerText = ((UInt32)EmbeddingType.Value).ToString(CultureInfo.InvariantCulture);
      }
      if (MainPartContentType != null)
      {
        GetPackage().AppendElement("MainPartContentType", e, null, "appv").InnerText = MainPartContentType;
      }
      if (TreatAs != null)
      {
        GetPackage().AppendElement("TreatAs", e, null, "appv").InnerText = TreatAs.Id.ToString();
      }
      if (DisableRunningInLowIntegrityLevel != null)
      {
        // Written as "1" or "0"; the parser treats only "1" as true.
        GetPackage().AppendElement("DisableLowIlProcessIsolation", e, null, "appv").InnerText = DisableRunningInLowIntegrityLevel.Value ? "1" : "0";
      }
      if (SupportedInterfaces.Count > 0)
      {
        XmlNode xml = GetPackage().AppendElement("Interfaces", e, null, "appv");
        foreach (ComClassInterface interf in SupportedInterfaces)
        {
          XmlHelper.AddChildNode(xml, interf.WriteXml("appv"), null, true);
        }
      }
      if (AppId != null)
      {
        // When AppId.Id is present, the upper-cased Id is written and Name is ignored. Name is
        // written only when Id is absent and Name is non-empty. If both are absent, no AppId
        // element appears.
        if (!string.IsNullOrEmpty(AppId.Name) && AppId.Id == null)
        {
          GetPackage().AppendElement("AppId", e, null, "appv").InnerText = AppId.Name;
        }
        if (AppId.Id != null)
        {
          GetPackage().AppendElement("AppId", e, null, "appv").InnerText = AppId.Id.Value.ToString().ToUpperInvariant();
        }
      }
      // The elements below belong to the newer schema, so older format versions drop them on
      // write.
      if (GetPackage().Properties.FormatVersion >= AppVPackageFormatVersion.v5_Dash_2)
      {
        if (ImplementedCategories.Count > 0)
        {
          // The wrapper is built in the namespace mapped to "appvsp2", filled with one child per
          // category and then attached under the Class element.
          XmlNode categoriesNode = GetPackage().AppendElement("ImplementedCategories", null, GetPackage().GetNamespaceMap()["appvsp2"], "appv");
          foreach (ComComponentCategory category in ImplementedCategories)
          {
            XmlHelper.AddChildNode(categoriesNode, category.WriteXml(""), null, true);
          }
          XmlHelper.AddChildNode(e, categoriesNode, null, true);
        }
        if (ShellInstanceObject != null)
        {
          XmlHelper.AddChildNode(e, ShellInstanceObject.WriteXml(""), null, true);
        }
        if (FullPageMimeTypes.Count > 0)
        {
          // Built the same way as the categories wrapper: created in the "appvsp2" namespace,
          // filled, then attached.
          XmlNode fullPageNode = GetPackage().AppendElement("EnableFullPage", null, GetPackage().GetNamespaceMap()["appvsp2"], "appv");
          foreach (ComActiveXFullPageInformation full in FullPageMimeTypes)
          {
            XmlHelper.AddChildNode(fullPageNode, full.WriteXml(""), null, true);
          }
          XmlHelper.AddChildNode(e, fullPageNode, null, true);
        }
      }
      return e;
    }

    /// <summary>
    /// Creates an empty class bound to package. The four encoded strings start with null text, so
    /// ToXmlNode can read their Encoded values directly, and the four lists start empty with
    /// capacity one. Id, Bitness and the remaining properties stay unset.
    /// </summary>
    public ComClass(AppVPackage package)
    {
      SetPackage(package);
      DisplayName = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
      InprocHandler = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
      DefaultIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
      ToolboxBitmap = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
      Verbs = new List<OleVerb>(1);
      SupportedInterfaces = new List<ComClassInterface>(1);
      ImplementedCategories = new List<ComComponentCategory>(1);
      FullPageMimeTypes = new List<ComActiveXFullPageInformation>(1);
    }

    /// <summary>
    /// Chains to the public constructor first, so the wrappers and lists exist before child
    /// elements fill them. Children are matched by LocalName alone and unknown names are ignored. A
    /// repeated scalar element overwrites the earlier value, while repeated list elements append.
    /// </summary>
    internal ComClass(XmlNode node, XmlNamespaceManager manager, AppVPackage package)
      : this(package)
    {
      // Cross-references are not resolved to objects here. Their raw text is collected in this
      // record and attached at the end.
      ComRegistrationRecord classIdProgIdMapping = new ComRegistrationRecord();

      foreach (XmlNode x in node.ChildNodes)
      {
        switch (x.LocalName)
        {
          case "ClassId":
            // No try block here, so whatever ComGuid throws for malformed text propagates
            // unchanged, unlike the other GUID elements.
            this.Id = new ComGuid(x.InnerText);
            break;
          case "Name":
            this.Name = x.InnerText;
            break;
          case "ProgId":
            classIdProgIdMapping.Title = x.InnerText;
            break;
          case "VersionIndependentProgId":
            classIdProgIdMapping.Summary = x.InnerText;
            break;
          case "InprocHandler":
            InprocHandler.Encoded = x.InnerText;
            break;
          case "LocalServer":
            this.LocalServer = new ComLocalServer(package, x, manager);
            break;
          case "InprocServer":
            this.InprocServer = new ComInprocServer(package, x, manager);
            break;
          case "TypeLibraryId":
            // Empty text leaves the field unset. Text that ComGuid cannot parse is recorded in
            // InternalLogStore and reported as InvalidAppxManifestAttributeDataException naming
            // the element. AutoConvertTo, AutoTreatAs and TreatAs follow the same pattern.
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            try
            {
              classIdProgIdMapping.ClassGuid = new ComGuid(x.InnerText);
            }
            catch (Exception innerException)
            {
              InternalLogStore.Record(innerException);
              throw new InvalidAppxManifestAttributeDataException("TypeLibraryId", x.InnerText);
            }
            break;
          case "DisplayName":
            this.DisplayName.Encoded = x.InnerText;
            break;
          case "ShortDisplayName":
            this.ShortDisplayName = x.InnerText;
            break;
          case "ApplicationName":
            this.ApplicationName = x.InnerText;
            break;
          case "Conversion":
            this.Conversion = new ComConversionInformation(package, x, manager);
            break;
          case "DataFormat":
            this.DataFormats = new ComDataFormatInformation(package, x, manager);
            break;
          case "DefaultIcon":
            this.DefaultIcon.Encoded = x.InnerText;
            break;
          case "InsertableObject":
            // Empty text leaves IsInsertable null. Otherwise bool.Parse accepts "true" or "false"
            // in any letter case, and any other text throws its FormatException directly.
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            this.IsInsertable = bool.Parse(x.InnerText);
            break;
          case "MiscStatus":
            this.MiscStatus = new ComOleMiscStatus(package, x, manager);
            break;
          case "Verbs":
            // Only Verb children in the namespace bound to the appv prefix in manager are read. A
            // Verbs element with none adds nothing.
            XmlNodeList verbs = x.SelectNodes("appv:Verb", manager);
            if(verbs == null || verbs.Count == 0)
            {
              break;
            }
            foreach (XmlNode verbNode in verbs)
            {
              OleVerb verb = new OleVerb(package, verbNode, manager);
              Verbs.Add(verb);
            }
            break;
          case "Version":
            this.Version = x.InnerText;
            break;
          case "IPersistStorageType":
            // Text that is not a valid unsigned 32-bit number, such as "-1", "abc" or
            // "4294967296", throws InvalidAppxManifestElementDataException. "3" is cast to the
            // enum as is.
            UInt32 embeddingType = 0;
            if (!UInt32.TryParse(x.InnerText, out embeddingType))
            {
              throw new InvalidAppxManifestElementDataException("appv:IPersistStorageType", x.InnerText);
            }
            this.EmbeddingType = (ObjectEmbeddingType)embeddingType;
            break;
          case "MainPartContentType":
            this.MainPartContentType = x.InnerText;
            break;
          case "AutoConvertTo":
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            try
            {
              classIdProgIdMapping.InterfaceGuid = new ComGuid(x.InnerText);
            }
            catch (Exception innerException)
            {
              InternalLogStore.Record(innerException);
              throw new InvalidAppxManifestAttributeDataException("AutoConvertTo", x.InnerText);
            }
            break;
          case "AutoTreatAs":
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            try
            {
              classIdProgIdMapping.CategoryGuid = new ComGuid(x.InnerText);
            }
            catch (Exception innerException)
            {
              InternalLogStore.Record(innerException);
              throw new InvalidAppxManifestAttributeDataException("AutoTreatAs", x.InnerText);
            }
            break;
          case "AppId":
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            // Upper-cased so the stored text has the same case that ToXmlNode writes for AppId
            // Ids.
            classIdProgIdMapping.Token = x.InnerText.ToUpperInvariant();
            break;
          case "ToolboxBitmap32":
            this.ToolboxBitmap.Encoded = x.InnerText;
            break;
          case "TreatAs":
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            try
            {
              classIdProgIdMapping.TypeLibGuid = new ComGuid(x.InnerText);
            }
            catch (Exception innerException)
            {
              InternalLogStore.Record(innerException);
              throw new InvalidAppxManifestAttributeDataException("TreatAs", x.InnerText);
            }
            break;
          case "DisableLowIlProcessIsolation":
            if (string.IsNullOrEmpty(x.InnerText))
            {
              break;
            }
            // Only exactly "1" yields true. "0", "true" or any other non-empty text yields false.
            DisableRunningInLowIntegrityLevel = x.InnerText.Equals("1") ? true : false;
            break;
          case "DefaultExtension":
            this.DefaultExtension = x.InnerText;
            break;
          case "ActiveXControl":
            // There is no empty check here, so an empty ActiveXControl element fails bool.Parse
            // and is reported as invalid attribute data.
            try
            {
              this.IsActiveXControl = bool.Parse(x.InnerText);
            }
            catch (Exception innerException)
            {
              InternalLogStore.Record(innerException);
              throw new InvalidAppxManifestAttributeDataException("ActiveXControl", x.InnerText);
            }
            break;
          case "Interfaces":
            // Reads only Interface children under the appv prefix; each becomes one entry in
            // SupportedInterfaces, in document order.
            XmlNodeList interfaces = x.SelectNodes("appv:Interface", manager);
            if (interfaces == null)
            {
              break;
            }
            foreach (XmlNode interfaceNode in interfaces)
            {
              var classInterface = new ComClassInterface(package, interfaceNode, manager);
              this.SupportedInterfaces.Add(classInterface);
            }
            break;
          case "ImplementedCategories":
            // Categories, and the full-page extensions below, are looked up under the appv1.1
            // prefix, which manager must define or SelectNodes throws.
            XmlNodeList categoryNodes = x.SelectNodes("appv1.1:Category", manager);
            if (categoryNodes == null)
            {
              break;
            }
            foreach (XmlNode categoryNode in categoryNodes)
            {
              ComComponentCategory category = new ComComponentCategory(package, categoryNode, manager);
              this.ImplementedCategories.Add(category);
            }
            break;
          case "EnableFullPage":
            XmlNodeList fullPageNodes = x.SelectNodes("appv1.1:Extension", manager);
            if (fullPageNodes == null)
            {
              break;
            }
            foreach (XmlNode extensionNode in fullPageNodes)
            {
              ComActiveXFullPageInformation info = new ComActiveXFullPageInformation(package, extensionNode, manager);
              this.FullPageMimeTypes.Add(info);
            }
            break;
          case "Instance":
            this.ShellInstanceObject = new ComShellInstanceObjectInformation(package, x, manager);
            break;
        }
      }

      // The record is attached only when it holds a Title, Summary or Token, or a non-empty
      // ClassGuid, InterfaceGuid or TypeLibGuid. Otherwise nothing is attached.
      if (classIdProgIdMapping.Title != null || classIdProgIdMapping.Summary != null || classIdProgIdMapping.ClassGuid.IsEmptyGuid == false || classIdProgIdMapping.InterfaceGuid.IsEmptyGuid == false || classIdProgIdMapping.Token != null || classIdProgIdMapping.TypeLibGuid.IsEmptyGuid == false)
      {
        SetAttachedData(classIdProgIdMapping);
      }
    }

    /// <summary>
    /// Compares sort keys with the invariant culture. other must be non-null because its key is
    /// built directly.
    /// </summary>
    int IComparable<ComClass>.CompareTo(ComClass other)
    {
      return string.Compare(BuildSortKey(), other.BuildSortKey(), StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Compares the full serialized XML, so two instances with the same Id and Bitness can still
    /// differ here when any written property differs.
    /// </summary>
    public int CompareToExact(ComClass other)
    {
      return string.Compare(GetAttachedData(), other.GetAttachedData(), StringComparison.InvariantCulture);
    }

    public bool EqualsExact(ComClass other)
    {
      return CompareToExact(other) == 0;
    }

    /// <summary>
    /// Shares the sort-key rule with Equals(object) and GetHashCode, so all three agree.
    /// </summary>
    bool IEquatable<ComClass>.Equals(ComClass other)
    {
      return ((IComparable<ComClass>)this).CompareTo(other) == 0;
    }

    /// <summary>
    /// Passes a null target configuration.
    /// </summary>
    object ICloneable.Clone()
    {
      return Clone(null);
    }

    /// <summary>
    /// Clones this class. Any other registered elements that exist in the package's appvmanifest that share common references with this
    /// element are also cloned and the clone target properties are configured to have the proper relation.
    /// </summary>
    /// <returns>The clone.</returns>
    /// <param name="targetConfiguration">The target configuration being cloned. This will be set onto the clone as the Source Configuration. If set to null, the Source Configuration is set to null on the cloned object and all related cloned object.</param>
    public ComClass Clone(string targetConfiguration)
    {
      // Round-tripping through XML copies the scalar properties and leaves the cross-reference
      // text in the clone's attached record. The package's attached data serves as the namespace
      // manager for reparsing.
      XmlNode e = ToXmlNode();
      ComClass clone = new ComClass(e, GetPackage().GetAttachedData(), GetPackage());
      clone.SourceConfiguration = targetConfiguration;
      // The target configuration's subsystem supplies the ProgId and AppId maps used for reuse
      // below. ComSubsystem.Internal may be null, in which case type libraries and referenced
      // classes are cloned without being registered anywhere.
      ClassRegistrationSubsystem subsystem = GetPackage().IntegrationSubsystems.GetConfigurations()[targetConfiguration];
      ComSubsystem comSubsystem = GetPackage().IntegrationSubsystems.ComSubsystem.Internal;

      if (ProgId != null)
      {
        ProgrammaticIdentifier clonedProgId = null; // Check if an existing CLSID refers to the same ProgID
        // The key is the lower-cased name, or an empty key for a null name, so "App.Doc" and
        // "app.doc" share one entry. An existing entry is updated in place with CopyFrom, so every
        // class already referring to it sees the change.
        string key = ProgId.Name != null ? ProgId.Name.ToLowerInvariant() : string.Empty;
        if (subsystem.programmaticIdentifiers.ContainsKey(key))
        {
          clonedProgId = subsystem.programmaticIdentifiers[key];
          clonedProgId.CopyFrom(ProgId, true);
        }
        if (clonedProgId == null)
        {
          clonedProgId = ProgId.Clone(targetConfiguration); // No clone was found, create a clone
        }
        clone.ProgId = clonedProgId;
        // clone.ProgId may be an existing shared entry, so setting its CurrentVersionProgId also
        // changes it for the other classes that reference that entry.
        if (ProgId.CurrentVersionProgId != null)
        {
          ProgrammaticIdentifier cvclonedProgId = null; // Check if an existing CLSID refers to the same ProgID
          key = ProgId.CurrentVersionProgId.Name != null ? ProgId.CurrentVersionProgId.Name.ToLowerInvariant() : string.Empty;
          if (subsystem.programmaticIdentifiers.ContainsKey(key))
          {
            cvclonedProgId = subsystem.programmaticIdentifiers[key];
            cvclonedProgId.CopyFrom(ProgId.CurrentVersionProgId, true);
          }
          if (cvclonedProgId == null)
          {
            cvclonedProgId = ProgId.CurrentVersionProgId.Clone(targetConfiguration); // No clone was found, create a clone
          }
          clone.ProgId.CurrentVersionProgId = cvclonedProgId;
        }
      }

      if (VersionIndependentProgId != null)
      {
        ProgrammaticIdentifier clonedVIndepProgId = null; // Check if an existing CLSID refers to the same ProgID
        // Same lookup as for ProgId: the lower-cased name is the key, and an existing entry is
        // updated in place, otherwise the identifier is cloned.
        string key = VersionIndependentProgId.Name != null ? VersionIndependentProgId.Name.ToLowerInvariant() : string.Empty;
        if (subsystem.programmaticIdentifiers.ContainsKey(key))
        {
          clonedVIndepProgId = subsystem.programmaticIdentifiers[key];
          clonedVIndepProgId.CopyFrom(VersionIndependentProgId, true);
        }
        if (clonedVIndepProgId == null)
        {
          clonedVIndepProgId = VersionIndependentProgId.Clone(targetConfiguration); // No clone was found, create a clone
        }
        clone.VersionIndependentProgId = clonedVIndepProgId;
      }

      if (AppId != null)
      {
        AppId clonedAppId = null;
        // The key is the lower-cased Id text, or the lower-cased Name when Id is null, so Name
        // must be set whenever Id is absent. A new clone is added to the map so later clones in
        // this configuration reuse it.
        string key = AppId.Id != null ? AppId.Id.ToString().ToLowerInvariant() : AppId.Name.ToLowerInvariant();
        if (subsystem.appIds.ContainsKey(key))
        {
          clonedAppId = subsystem.appIds[key];
        }
        if (clonedAppId == null)
        {
          clonedAppId = AppId.Clone();
          subsystem.appIds.Add(key, clonedAppId);
        }
        clone.AppId = clonedAppId;
      }

      if (TypeLibrary != null)
      {
        ComTypeLibrary clonedTypeLibrary = null; // Check if an existing CLSID refers to the same TypeLib
        // The type library is looked up by its Id. A new clone is registered under its own Id only
        // when the COM subsystem exists.
        if (comSubsystem != null && comSubsystem.TypeLibraries.ContainsKey(TypeLibrary.Id))
        {
          clonedTypeLibrary = GetPackage().IntegrationSubsystems.ComSubsystem.Internal.TypeLibraries[TypeLibrary.Id];
        }
        if (clonedTypeLibrary == null)
        {
          clonedTypeLibrary = TypeLibrary.Clone(targetConfiguration); // No clone was found, create a clone and add to the collection
          if (comSubsystem != null)
          {
            comSubsystem.TypeLibraries.Add(clonedTypeLibrary.Id, clonedTypeLibrary);
          }
        }
        clone.TypeLibrary = clonedTypeLibrary;
      }

      IDictionary<ComGuid, ComClass> classIdCollection = null; // Look at the list based upon bitness
      if (comSubsystem != null)
      {
        // Classic32 selects ClassIds; any other Bitness selects ClassIds64.
        classIdCollection = Bitness == ComPlatform.Classic32 ? comSubsystem.ClassIds : comSubsystem.ClassIds64;
      }

      // A referenced class found by Id in the selected map is reused. Otherwise it is cloned
      // recursively with the same target configuration, which rewires its own references too, and
      // registered under the clone's Id.
      if (AutoConvertTo != null)
      {
        ComClass clonedClassId = null; // Check if an existing CLSID refers to the same ClassId
        if (classIdCollection != null && classIdCollection.ContainsKey(AutoConvertTo.Id))
        {
          clonedClassId = classIdCollection[AutoConvertTo.Id];
        }
        if (clonedClassId == null)
        {
          clonedClassId = AutoConvertTo.Clone(targetConfiguration); // No clone was found, create a clone and add to the collection
          if (classIdCollection != null)
          {
            classIdCollection.Add(clonedClassId.Id, clonedClassId);
          }
        }
        clone.AutoConvertTo = clonedClassId;
      }

      // Same reuse-or-clone rule as AutoConvertTo, in the same bitness map.
      if (AutoTreatAs != null)
      {
        ComClass clonedClassId = null; // Check if an existing CLSID refers to the same ClassId
        if (classIdCollection != null && classIdCollection.ContainsKey(AutoTreatAs.Id))
        {
          clonedClassId = classIdCollection[AutoTreatAs.Id];
        }
        if (clonedClassId == null)
        {
          clonedClassId = AutoTreatAs.Clone(targetConfiguration); // No clone was found, create a clone and add to the collection
          if (classIdCollection != null)
          {
            classIdCollection.Add(clonedClassId.Id, clonedClassId);
          }
        }
        clone.AutoTreatAs = clonedClassId;
      }

      // Same reuse-or-clone rule again, so all three references can end up pointing at one shared
      // clone when they name the same Id.
      if (TreatAs != null)
      {
        ComClass clonedClassId = null; // Check if an existing CLSID refers to the same ClassId
        if (classIdCollection != null && classIdCollection.ContainsKey(TreatAs.Id))
        {
          clonedClassId = classIdCollection[TreatAs.Id];
        }
        if (clonedClassId == null)
        {
          clonedClassId = TreatAs.Clone(targetConfiguration); // No clone was found, create a clone and add to the collection
          if (classIdCollection != null)
          {
            classIdCollection.Add(clonedClassId.Id, clonedClassId);
          }
        }
        clone.TreatAs = clonedClassId;
      }

      return clone;
    }

    public override int GetHashCode()
    {
      // Hashes the same Id and Bitness key that Equals compares, so equal instances always hash
      // alike.
      return BuildSortKey().GetHashCode();
    }

    public override bool Equals(object obj)
    {
      // Returns false for null or any object that is not a ComClass. Otherwise equality comes from
      // the sort-key comparison.
      if (!(obj is ComClass))
      {
        return false;
      }
      return ((IComparable<ComClass>)this).CompareTo((ComClass)obj) == 0;
    }
  }
}
