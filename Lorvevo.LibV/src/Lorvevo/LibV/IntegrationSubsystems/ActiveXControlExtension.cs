/*
 * Models one ActiveX control entry of a package manifest. It is read from an appv1.1 ActiveX
 * element into registrations, x86/x64 class Ids and an application reference, and it is written
 * back by BuildXmlNode, which rebuilds the element from the current state on every call. That
 * rebuilt XML also decides identity: comparison, equality and hashing all serialize the object and
 * work on the resulting string. Cloning round-trips through the same XML and then relinks the
 * implementing COM classes, preferring the instances the package already holds.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

#endregion

namespace Lorvevo.LibV.IntegrationSubsystems
{
  /// <summary>
  ///     Application Virtualization ActiveX control extension of a package manifest.
  /// </summary>
  public class ActiveXControlExtension : AppVExtensionItem, IComparable<ActiveXControlExtension>,
                                         IEquatable<ActiveXControlExtension>, ICloneable
  {
    #region "Register" Section Public Properties

    /// <summary>
    ///     Registration information
    /// </summary>
    public IList<ActiveXRegistration> Registrations { get; private set; }

    /// <summary>
    ///     32-bit implementing class.
    /// </summary>
    public ComClass ImplementingClass32 { get; set; }

    /// <summary>
    ///     64-bit implementing class.
    /// </summary>
    public ComClass ImplementingClass64 { get; set; }

    /// <summary>
    ///     The application this com server implements
    /// </summary>
    public VirtualApplication Application { get; set; }

    #endregion

    /// <summary>
    ///     The XML of this extension as a string, used for comparing and hashing.
    /// </summary>
    internal string ToXmlString()
    {
      // This is rebuilt on every call with the empty namespace key, so two extensions match
      // exactly when their serialized elements match, and any property change alters the result.
      return (BuildXmlNode("")).OuterXml;
    }


    /// <summary>
    /// Builds a fragment of COM elements for the given classes. Classes that share an Id are
    /// grouped into one COM element that holds an x86 and/or x64 child plus the ProgIds,
    /// TypeLibraries and AppIds for that Id. Null entries are skipped, so a missing 32- or 64-bit
    /// class may be passed.
    /// </summary>
    private static XmlNode ConstructComElement(AppVPackage package, XmlNamespaceManager namespaceManager, ComSubsystem com,
                                               params ComClass[] classes)
    {
      // This is a per-class scratch set keyed by name, so each ProgId appears once and the emitted
      // ProgIds come out sorted by name.
      var progIdsProcessed = new SortedList<string, ProgrammaticIdentifier>();

      XmlElement comElement = null;
      var comElements = package.GetDocument().CreateDocumentFragment();
      // Maps each class Id to its COM element; when the 32- and 64-bit classes share an Id, the
      // second class reuses the element the first one created.
      var coclassElements = new SortedDictionary<ComGuid, XmlElement>();

      // These three maps record, per class Id, what has already been written into the shared COM
      // element, so the second class of a pair does not repeat ProgIds, AppIds or type libraries.
      var classProgIdsProcessed = new SortedDictionary<ComGuid, List<string>>();
      var classAppIdsProcessed = new SortedDictionary<ComGuid, List<string>>();
      var classTlbIdsProcessed = new SortedDictionary<ComGuid, List<ComGuid>>();


      foreach (var comClass in classes)
      {
        if (comClass == null)
        {
          continue;
        }

        var newCoclassElement = false;
        if (coclassElements.ContainsKey(comClass.Id))
        {
          comElement = coclassElements[comClass.Id];
        }
        else
        {
          // A new COM element gets fresh bookkeeping lists, and every later indexer lookup by
          // comClass.Id in the three maps depends on this having run.
          comElement = package.AppendElement("COM", null, package.GetNamespaceMap()["appvsp2"], "appv");
          comElements.AppendChild(comElement);
          coclassElements.Add(comClass.Id, comElement);
          classProgIdsProcessed.Add(comClass.Id, new List<string>());
          classAppIdsProcessed.Add(comClass.Id, new List<string>());
          classTlbIdsProcessed.Add(comClass.Id, new List<ComGuid>());
          newCoclassElement = true;
        }

        var managedData = comClass.ToXmlNode("appv");

        // Any bitness other than Win32 is written as x64.
        if (comClass.Bitness == ComPlatform.Win32)
        {
          var xmlNode = XmlHelper.ConvertNamespace(managedData, "appv", package.GetNamespaceMap()["appvsp2"]);
          var x86 = package.AppendElement("x86", null, package.GetNamespaceMap()["appvsp2"], "appv");
          XmlHelper.InsertChild(x86, xmlNode, null, true);

          if (newCoclassElement)
          {
            XmlHelper.InsertChild(comElement, x86, null, true);
          }
          else
          {
            // When the COM element already exists, an x64 child written earlier serves as the
            // insertion reference, so the two bitness children keep a fixed order whichever class
            // arrives first.
            var x64 = comElement.SelectSingleNode("appvsp2:x64", namespaceManager);
            if (x64 != null)
            {
              XmlHelper.InsertChild(comElement, x86, x64, false);
            }
            else
            {
              XmlHelper.InsertChild(comElement, x86, null, true);
            }
          }
        }
        else
        {
          var xmlNode = XmlHelper.ConvertNamespace(managedData, "appv", package.GetNamespaceMap()["appvsp2"]);
          var x64 = package.AppendElement("x64", null, package.GetNamespaceMap()["appvsp2"], "appv");
          XmlHelper.InsertChild(x64, xmlNode, null, true);

          if (newCoclassElement)
          {
            XmlHelper.InsertChild(comElement, x64, null, true);
          }
          else
          {
            // This mirrors the x86 case: an existing x86 child is the reference point for placing
            // the x64 child.
            var x86 = comElement.SelectSingleNode("appvsp2:x86", namespaceManager);
            if (x86 != null)
            {
              XmlHelper.InsertChild(comElement, x64, x86, true);
            }
            else
            {
              XmlHelper.InsertChild(comElement, x64, null, true);
            }
          }
        }

        // The list is cleared for each class, while duplicates across a class pair are filtered by
        // classProgIdsProcessed instead.
        progIdsProcessed.Clear();
        // First, gather every package ProgId whose ClassId points at this class, skipping external
        // ones and any names already written for this Id.
        foreach (var progId in com.ProgIds)
        {
          var cid = progId.ClassId;
          if (cid.HasValue)
          {
            var cidGuid = comClass.Id;
            if (cidGuid.Equals(progId.ClassId.Value) && !progIdsProcessed.ContainsKey(progId.Name) &&
                !progId.IsExternalToAppVPackage &&
                !classProgIdsProcessed[comClass.Id].Contains(progId.Name))
            {
              progIdsProcessed.Add(progId.Name, progId);
            }
          }
        }

        // The class's own ProgId and its version-independent ProgId are added under the same rules
        // when the list scan did not already pick them up.
        if (comClass.ProgId != null && !progIdsProcessed.ContainsKey(comClass.ProgId.Name) &&
            !comClass.ProgId.IsExternalToAppVPackage &&
            !classProgIdsProcessed[comClass.Id].Contains(comClass.ProgId.Name))
        {
          progIdsProcessed.Add(comClass.ProgId.Name, comClass.ProgId);
        }

        if (comClass.VersionIndependentProgId != null && !progIdsProcessed.ContainsKey(comClass.VersionIndependentProgId.Name) &&
            !comClass.VersionIndependentProgId.IsExternalToAppVPackage &&
            !classProgIdsProcessed[comClass.Id].Contains(comClass.VersionIndependentProgId.Name))
        {
          progIdsProcessed.Add(comClass.VersionIndependentProgId.Name, comClass.VersionIndependentProgId);
        }

        // This loop iterates a snapshot, because adding to progIdsProcessed while enumerating its
        // live Values would throw. Only one level is followed: with Foo.Bar collected, an entry
        // Foo.Bar.2 whose CurrentVersionProgId is Foo.Bar joins, but entries added here are not
        // scanned again.
        foreach (var progId in new List<ProgrammaticIdentifier>(progIdsProcessed.Values))
        {
          foreach (var other in com.ProgIds)
          {
            if (other.CurrentVersionProgId != null && other.CurrentVersionProgId.Name.Equals(progId.Name) &&
                !progIdsProcessed.ContainsKey(other.Name) && !other.IsExternalToAppVPackage &&
                !classProgIdsProcessed[comClass.Id].Contains(other.Name))
            {
              progIdsProcessed.Add(other.Name, other);
            }
          }
        }

        if (progIdsProcessed.Count > 0)
        {
          // The ProgIds container is reused if an earlier class with this Id created one;
          // otherwise it is created under the COM element.
          var progIdParent = comElement.SelectSingleNode("appvsp2:ProgIds", namespaceManager) ??
                             package.AppendElement("ProgIds", comElement, package.GetNamespaceMap()["appvsp2"], "appv");
          foreach (var progId in progIdsProcessed.Values)
          {
            var xmlNode =
              XmlHelper.ConvertNamespace(progId.ToXmlNode("appv", true), "appv", package.GetNamespaceMap()["appvsp2"]);
            XmlHelper.InsertChild(progIdParent, xmlNode, null, true);
            classProgIdsProcessed[comClass.Id].Add(progId.Name);
          }
        }


        // A type library is written at most once per class Id, keyed by its own Id, and external
        // libraries are left out.
        if (comClass.TypeLibrary != null && !comClass.TypeLibrary.IsExternalToAppVPackage &&
            !classTlbIdsProcessed[comClass.Id].Contains(comClass.TypeLibrary.Id))
        {
          var tlbIds = comElement.SelectSingleNode("appvsp2:TypeLibraries", namespaceManager) ??
                       package.AppendElement("TypeLibraries", comElement, package.GetNamespaceMap()["appvsp2"], "appv");

          var xmlNode =
            XmlHelper.ConvertNamespace(comClass.TypeLibrary.ToXmlNode("appv"), "appv", package.GetNamespaceMap()["appvsp2"]);
          XmlHelper.InsertChild(tlbIds, xmlNode, null, true);

          classTlbIdsProcessed[comClass.Id].Add(comClass.TypeLibrary.Id);
        }

        // AppIds are deduplicated by their normalized form, so two spellings of the same AppId for
        // one class Id yield a single entry.
        if (comClass.AppId != null && !comClass.AppId.IsExternalToAppVPackage &&
            !classAppIdsProcessed[comClass.Id].Contains(comClass.AppId.GetNormalizedId()))
        {
          var appIds = comElement.SelectSingleNode("appvsp2:AppIds", namespaceManager) ??
                       package.AppendElement("AppIds", comElement, package.GetNamespaceMap()["appvsp2"], "appv");

          var xmlNode =
            XmlHelper.ConvertNamespace(comClass.AppId.ToXmlNode("appv"), "appv", package.GetNamespaceMap()["appvsp2"]);
          XmlHelper.InsertChild(appIds, xmlNode, null, true);

          classAppIdsProcessed[comClass.Id].Add(comClass.AppId.GetNormalizedId());
        }
      }

      // The fragment holds one COM element per distinct class Id, in the order the Ids were first
      // seen.
      return comElements;
    }

    /// <summary>
    ///     Builds the ActiveX element of this extension.
    /// </summary>
    /// <returns></returns>
    internal virtual XmlNode BuildXmlNode(string alternateNamespace = "appvsp2")
    {
      // Creates a detached ActiveX element in the namespace that alternateNamespace looks up, then
      // adds the registrations, the COM fragment and the application reference, in that order.
      var activeXElement = GetPackage().AppendElement("ActiveX", null,
                                                  GetPackage().GetNamespaceMap()[alternateNamespace],
                                                  "appv");

      if (Registrations.Count > 0)
      {
        foreach (var anotherRegistration in Registrations)
        {
          var xmlnode = anotherRegistration.ToXmlNode("");

          XmlHelper.InsertChild(activeXElement, xmlnode, null, true);
        }
      }

      if (ImplementingClass32 != null || ImplementingClass64 != null)
      {
        // The 32-bit class is passed before the 64-bit one, so when both share an Id the x86 child
        // is written first and the x64 child is placed relative to it.
        XmlHelper.InsertChild(activeXElement,
                              ConstructComElement(GetPackage(), GetPackage().GetAttachedData(), GetPackage().IntegrationSubsystems.ComSubsystem.Internal,
                                                  ImplementingClass32, ImplementingClass64), null, true);
      }

      if (Application != null)
      {
        // Only the encoded Id of the application is written, and the XML constructor turns it back
        // into an application through FindOrCreate.
        var appRef = GetPackage().AppendElement("ApplicationId", activeXElement, null, "appv");
        appRef.InnerText = Application.Id.Encoded;
      }

      return activeXElement;
    }

    #region Constructors

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="container">The application package</param>
    protected ActiveXControlExtension(AppVPackage container)
    {
      // Every constructor path starts here, so Registrations is never null, which BuildXmlNode
      // relies on.
      SetPackage(container);
      Registrations = new List<ActiveXRegistration>(2);
    }

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="moduleItemNode">The registration item value from the XML</param>
    /// <param name="namespaceManager">The XML namespace manager of the source package</param>
    /// <param name="container">The application package</param>
    /// <param name="applications">Application subsystem</param>
    /// <param name="sourceConfiguration">The source configuration, if any</param>
    internal ActiveXControlExtension(XmlNode moduleItemNode, XmlNamespaceManager namespaceManager,
                                     AppVPackage container, ApplicationsSubsystem applications,  string sourceConfiguration = null) : this(container)
    {
      SourceConfiguration = sourceConfiguration;

      // Each Registration child becomes an ActiveXRegistration in document order; if there are
      // none, the list stays empty.
      var registrationElements = moduleItemNode.SelectNodes("appv1.1:Registration", namespaceManager);
      if (registrationElements != null && registrationElements.Count > 0)
      {
        foreach (XmlNode element in registrationElements)
        {
          var anotherRegistration = new ActiveXRegistration(container, element, namespaceManager);
          Registrations.Add(anotherRegistration);
        }
      }

      // Only class Ids are read here, not ComClass objects. The x86 Id goes into FirstId and the
      // x64 Id into SecondId of a ComGuidPair2 held as attached data, which is created when the
      // first of the two is found. ImplementingClass32 and ImplementingClass64 stay null after
      // this constructor.
      var x86ClassIdNode = moduleItemNode.SelectSingleNode("appv1.1:COM/appv1.1:x86/appv1.1:Class/appv1.1:ClassId",
                                                           namespaceManager);
      if (x86ClassIdNode != null)
      {
        if (GetAttachedData() == null)
        {
          SetAttachedData(new ComGuidPair2());
        }

        ((ComGuidPair2)GetAttachedData()).FirstId = new ComGuid(x86ClassIdNode.InnerText);
      }

      var x64ClassIdNode = moduleItemNode.SelectSingleNode("appv1.1:COM/appv1.1:x64/appv1.1:Class/appv1.1:ClassId",
                                                           namespaceManager);
      if (x64ClassIdNode != null)
      {
        if (GetAttachedData() == null)
        {
          SetAttachedData(new ComGuidPair2());
        }

        ((ComGuidPair2)GetAttachedData()).SecondId = new ComGuid(x64ClassIdNode.InnerText);
      }

      // A missing ApplicationId leaves Application null, and BuildXmlNode then writes no
      // ApplicationId element.
      var appNode = moduleItemNode.SelectSingleNode("appv1.1:ApplicationId", namespaceManager);
      if (appNode != null)
      {
        Application = VirtualApplication.FindOrCreate(container, appNode.InnerText, applications);
      }
    }

    #endregion


    #region Public Methods

    /// <summary>
    ///     Compares this instance to a specified object and returns an indication of their relative values.
    /// </summary>
    /// <param name="other">An object to compare, or null.</param>
    /// <returns>
    ///     A signed number indicating the relative values of this instance and value. Less than zero: This instance precedes
    ///     value in the sort order. Zero: This instance occurs in the same position in the sort order as value. Greater than
    ///     zero: This instance follows value in the sort order or value is null.
    /// </returns>
    /// <seealso cref="System.IComparable" />
    public int CompareTo(ActiveXControlExtension other)
    {
      // Null sorts before every instance, so comparing against null returns 1.
      if (ReferenceEquals(other, null))
      {
        return 1;
      }

      // Ordering uses a culture-invariant comparison of both serialized elements, so each call
      // builds two XML trees.
      return string.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
    }

    /// <summary>
    ///     Returns a value indicating whether the value of this instance is equal to the value of the specified
    ///     <B>ActiveXControlExtension</B> object.
    /// </summary>
    /// <param name="other">An object to compare.</param>
    /// <returns>true if this instance has the same value as obj; otherwise, false.</returns>
    /// <seealso cref="System.IEquatable" />
    public bool Equals(ActiveXControlExtension other)
    {
      // Equality is defined through CompareTo, so a null argument is unequal, and two distinct
      // objects with identical XML are equal.
      return CompareTo(other) == 0;
    }

    /// <summary>
    /// Reads the ActiveX child of the given node as a single extension and adds it to the
    /// subsystem's list. A node without that child throws MissingAppxManifestElementException, so
    /// each call adds exactly one extension or fails.
    /// </summary>
    internal static void LoadInto(XmlNode package, XmlNamespaceManager namespaceManager, AppVPackage container,
                                  ActiveXControlsSubsystem integrationSubsystem, ApplicationsSubsystem applications,
                                  string sourceConfiguration = null)
    {
      var appxObjectElement = package.SelectSingleNode("appv1.1:ActiveX", namespaceManager);
      
      if (appxObjectElement == null)
      {
        throw new MissingAppxManifestElementException("appv1.1:ActiveX");
      }

      var comControl = new ActiveXControlExtension(appxObjectElement, namespaceManager, container, applications, sourceConfiguration);

      integrationSubsystem.activeXControls.Add(comControl);
    }

    #endregion

    #region Clone method for now

    /// <summary>
    ///     A clone constructor member.
    /// </summary>
    /// <returns>A cloned <code>ActiveXControlExtension</code> item.</returns>
    public virtual ActiveXControlExtension Clone()
    {
      // Cloning serializes this extension and parses the result back through the XML constructor,
      // so anything BuildXmlNode does not emit is not carried over.
      var virtual11Element = BuildXmlNode("");
      var clone = new ActiveXControlExtension(virtual11Element, GetPackage().GetAttachedData(), GetPackage(), null);
      if (ImplementingClass32 != null)
      {
        ComClass clone32 = null;
        // The clone takes the class that the package's internal COM subsystem already holds under
        // the same Id, sharing that instance. A detached copy is made with Clone(null) only when
        // no such class is registered.
        if (GetPackage().IntegrationSubsystems.ComSubsystem.Internal.x86Classes.ContainsKey(ImplementingClass32.Id))
        {
          clone32 = GetPackage().IntegrationSubsystems.ComSubsystem.Internal.x86Classes[ImplementingClass32.Id];
        }

        if (clone32 == null)
        {
          clone32 = ImplementingClass32.Clone(null);
        }
        clone.ImplementingClass32 = clone32;
      }

      if (ImplementingClass64 != null)
      {
        ComClass clone64 = null;
        // The 64-bit class goes through the same lookup, against x64Classes.
        if (GetPackage().IntegrationSubsystems.ComSubsystem.Internal.x64Classes.ContainsKey(ImplementingClass64.Id))
        {
          clone64 = GetPackage().IntegrationSubsystems.ComSubsystem.Internal.x64Classes[ImplementingClass64.Id];
        }

        if (clone64 == null)
        {
          clone64 = ImplementingClass64.Clone(null);
        }
        clone.ImplementingClass64 = clone64;
      }

      return clone;
    }

    /// <summary>
    /// This explicit interface implementation hands ICloneable callers the typed clone.
    /// </summary>
    object ICloneable.Clone()
    {
      return Clone();
    }

    #endregion
    #region Public Instance Methods

    /// <summary>
    ///     Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>A hash code for the current Object.</returns>
    /// <seealso cref="object.GetHashCode" />
    public override int GetHashCode()
    {
      // The hash comes from the serialized XML, which keeps it consistent with Equals; it follows
      // the current properties and changes whenever they do.
      return ToXmlString().GetHashCode();
    }

    /// <summary>
    ///     Determines whether the specified <B>Object</B> is equal to the current <B>ActiveXControlExtension</B>.
    /// </summary>
    /// <param name="obj">The object to compare with the current object.</param>
    /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
    /// <seealso cref="object.Equals(object)" />
    public override bool Equals(object obj)
    {
      // The type test also rejects null, so null and objects of other types are unequal before the
      // typed Equals runs.
      if (!(obj is ActiveXControlExtension))
      {
        return false;
      }
      return Equals((ActiveXControlExtension)obj);
    }

    #endregion
  }
}
