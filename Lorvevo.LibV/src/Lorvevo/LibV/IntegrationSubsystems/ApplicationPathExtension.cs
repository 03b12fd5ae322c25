/*
 * Represents one AppPath entry: a name, application path, PATH prefix, owning application and two
 * optional URL flags. ToXmlNode writes an entry as an AppPath element, ParseAppPath reads one
 * back, and ParseAppPaths reads every AppPath in an Extension element into a subsystem's list.
 * Identity works at two levels: ordering and Equals use Name alone, while the Exact variants and
 * the hash code compare the full serialized XML. Cloning is a serialize-and-reparse round trip.
 */
namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Xml;
    using System.Collections.Generic;
    using Lorvevo.LibV;
    using Lorvevo.LibV.Exceptions;
    using Lorvevo.LibV.Data;

    public class ApplicationPathExtension : AppVExtensionItem, IComparable<ApplicationPathExtension>, IEquatable<ApplicationPathExtension>, ICloneable
    {
        #region Properties

        string _Name;
        public string Name { get { return _Name; } set { _Name = value; } }

        ParseableString _ApplicationPath;
        public ParseableString ApplicationPath { get { return _ApplicationPath; } private set { _ApplicationPath = value; } }

        ParseableString _PATHEnvironmentVariablePrefix;
        public ParseableString PATHEnvironmentVariablePrefix { get { return _PATHEnvironmentVariablePrefix; } private set { _PATHEnvironmentVariablePrefix = value; } }

        VirtualApplication _Application;
        public VirtualApplication Application { get { return _Application; } set { _Application = value; } }

        bool? _CanAcceptUrl;
        public bool? CanAcceptUrl { get { return _CanAcceptUrl; } set { _CanAcceptUrl = value; } }

        bool? _SaveUrl;
        public bool? SaveUrl { get { return _SaveUrl; } set { _SaveUrl = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Both ParseableStrings are created up front in the virtual filesystem context, so the
        /// serializer and parser can read and assign Encoded without null checks.
        /// </summary>
        public ApplicationPathExtension(AppVPackage package)
        {
            this.SetPackage(package);
            this.ApplicationPath = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            this.PATHEnvironmentVariablePrefix = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        #endregion

        #region (De)serialization

        internal string ToXmlString()
        {
            return this.ToXmlNode("appv").OuterXml;
        }

        /// <summary>
        /// Name is always emitted; every other child appears only when set. Paths are written when
        /// Encoded is non-empty, ApplicationId when an application is linked, and the flags when
        /// not null, written as "1" or "0" to match what ParseAppPath reads.
        /// </summary>
        internal XmlNode ToXmlNode(string nodesNamespacePrefix = "appv")
        {
            XmlElement applicationPathElement = this.GetPackage().AppendElement("AppPath", null, this.GetPackage().GetNamespaceMap()[nodesNamespacePrefix], "appv");

            this.GetPackage().AppendElement("Name", applicationPathElement, null, "appv").InnerText = Name;

            if (!String.IsNullOrEmpty(ApplicationPath.Encoded))
            { this.GetPackage().AppendElement("ApplicationPath", applicationPathElement, null, "appv").InnerText = ApplicationPath.Encoded; }
            if (!String.IsNullOrEmpty(PATHEnvironmentVariablePrefix.Encoded))
            { this.GetPackage().AppendElement("PATHEnvironmentVariablePrefix", applicationPathElement, null, "appv").InnerText = PATHEnvironmentVariablePrefix.Encoded; }
            if (Application != null)
            { this.GetPackage().AppendElement("ApplicationId", applicationPathElement, null, "appv").InnerText = Application.Id.Encoded; }
            if (CanAcceptUrl != null)
            { this.GetPackage().AppendElement("CanAcceptUrl", applicationPathElement, null, "appv").InnerText = CanAcceptUrl.Value ? "1" : "0"; }
            if (SaveUrl != null)
            { this.GetPackage().AppendElement("SaveUrl", applicationPathElement, null, "appv").InnerText = SaveUrl.Value ? "1" : "0"; }
            return applicationPathElement;
        }


        /// <summary>
        /// Unrecognised child elements are ignored and missing ones keep their defaults, so an
        /// AppPath with only a Name yields empty paths, no application and null flags. The result
        /// is not added to any list here; ParseAppPaths does that.
        /// </summary>
        internal static ApplicationPathExtension ParseAppPath(XmlNode appPathExtensionNode, XmlNamespaceManager nsManager, AppVPackage package, AppPathSubsystem appPathSubsystem, ApplicationsSubsystem applicationsSubsystem, string sourceConfigurationName = null)
        {
            ApplicationPathExtension extension = new ApplicationPathExtension(package);
            extension.SourceConfiguration = sourceConfigurationName;

            foreach (XmlNode appPathChildNode in appPathExtensionNode.ChildNodes)
            {
                switch (appPathChildNode.LocalName)
                {

                    case "Name":
                        extension.Name = appPathChildNode.InnerText;
                        break;

                    case "ApplicationPath":
                        extension.ApplicationPath.Encoded = appPathChildNode.InnerText;
                        break;

                    case "PATHEnvironmentVariablePrefix":
                        extension.PATHEnvironmentVariablePrefix.Encoded = appPathChildNode.InnerText;
                        break;

                    case "ApplicationId":
                        extension.Application = VirtualApplication.FindOrCreate(package, appPathChildNode.InnerText, applicationsSubsystem);
                        break;

                    case "CanAcceptUrl":
                        // Only the exact text "1" gives true; "0", "true" or anything else gives
                        // false. The mere presence of the element makes the flag non-null.
                        extension.CanAcceptUrl = (appPathChildNode.InnerText.Equals("1"));
                        break;

                    case "SaveUrl":
                        extension.SaveUrl = (appPathChildNode.InnerText.Equals("1"));
                        break;

                }
            }

            return extension;
        }


        internal static void ParseAppPaths(XmlNode extensionsNode, XmlNamespaceManager nsManager, AppVPackage package, AppPathSubsystem appPathSubsystem, ApplicationsSubsystem applicationsSubsystem, string sourceConfigurationName = null)
        {
            // An Extension with no AppPath children is a decoding error rather than an empty
            // result.
            XmlNodeList applicationPathExtensionNodes = extensionsNode.SelectNodes("appv:AppPath", nsManager);
            if (applicationPathExtensionNodes == null || applicationPathExtensionNodes.Count == 0)
                throw new AppxManifestDecodingException("AppV.AppPath extension does not have required elements within");

            // Tracks the names seen within this one Extension element to reject duplicates;
            // entries already in the subsystem list from other elements are not compared. An
            // AppPath without a Name leaves Name null, which the SortedDictionary lookup rejects
            // with ArgumentNullException.
            IDictionary<string, object> appPathNames = new SortedDictionary<string, object>();

            foreach (XmlNode appPathNode in applicationPathExtensionNodes)
            {
                var extension = ApplicationPathExtension.ParseAppPath(appPathNode, nsManager, package, appPathSubsystem, applicationsSubsystem, sourceConfigurationName);
                if (appPathNames.ContainsKey(extension.Name))
                    throw new AppxManifestDecodingException("Duplicate AppPath names defined");
                appPathNames.Add(extension.Name, null);

                // Entries before a duplicate are already in the list when the exception is thrown.
                appPathSubsystem.appPathList.Add(extension);
            }
        }

        #endregion

        #region Comparisons, cloning

        /// <summary>
        /// Orders by Name using invariant-culture comparison, so "a.exe" sorts before "b.exe"
        /// whatever their paths.
        /// </summary>
        int IComparable<ApplicationPathExtension>.CompareTo(ApplicationPathExtension other)
        {
            return String.Compare(Name, other.Name, StringComparison.InvariantCulture);
        }
        /// <summary>
        /// Compares the whole serialized XML, so two entries named "app.exe" with different
        /// ApplicationPath values are Equal by name but not EqualsExact.
        /// </summary>
        public int CompareToExact(ApplicationPathExtension other)
        {
            return String.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
        }

        bool IEquatable<ApplicationPathExtension>.Equals(ApplicationPathExtension other)
        {
            return ((IComparable<ApplicationPathExtension>)this).CompareTo(other) == 0;
        }
        public bool EqualsExact(ApplicationPathExtension other)
        {
            return CompareToExact(other) == 0;
        }

        /// <summary>
        /// A null or empty target skips the configuration check. The copy shares no ParseableString
        /// objects with this entry. Its Application is resolved again through
        /// VirtualApplication.FindOrCreate with a null applications subsystem, and its
        /// SourceConfiguration is the target name.
        /// </summary>
        public ApplicationPathExtension Clone(string targetConfiguration)
        {
            if (!String.IsNullOrEmpty(targetConfiguration) && !this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");

            XmlNode fragment = ToXmlNode();
            return ApplicationPathExtension.ParseAppPath(fragment, this.GetPackage().GetAttachedData(), this.GetPackage(), null, null, targetConfiguration);
        }

        /// <summary>
        /// The ICloneable copy carries no target configuration.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone(null);
        }

        /// <summary>
        /// The hash is taken from the full XML string rather than Name alone.
        /// </summary>
        public override int GetHashCode()
        {
            return ToXmlString().GetHashCode();
        }

        /// <summary>
        /// Null or any object that is not an ApplicationPathExtension compares unequal; otherwise
        /// Name alone decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ApplicationPathExtension)) return false;
            return ((IEquatable<ApplicationPathExtension>)this).Equals((ApplicationPathExtension)obj);
        }
        #endregion
    }
}
