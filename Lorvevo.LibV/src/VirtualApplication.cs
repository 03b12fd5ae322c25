/*
 * Models one App-V virtual application that is defined either in the package manifest
 * (SourceConfiguration empty) or in a named dynamic configuration, and exposes the shortcuts, file
 * types, app paths and scripts that point at it. Integration lists are built on each read by
 * scanning the owning package's subsystems for entries whose application has the same encoded Id,
 * with duplicates dropped by their XML text. Instances come from the XML constructor, which takes
 * the manifest or configuration branch, or from FindOrCreate, which always registers a new
 * application in the internal subsystem first. BuildPackageNode writes the same shape back out,
 * and Clone and CompareToExact both go through that serialized form.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Globalization; using Lorvevo.LibV.Data; using Lorvevo.LibV.Exceptions; using Helpers; namespace Lorvevo.LibV { public class VirtualApplication : AppVPackageObjectBase, IComparable<VirtualApplication>, IEquatable<VirtualApplication>, ICloneable { private VirtualApplicationOrigin? origin; private bool? isStoredInPackage; private readonly ParseableString target = null; private bool enabled; private bool isAutoCreated = false; private ParseableString icon; private string sourceConfiguration = null; private string name = null; private string version; private ParseableString id = null; private string description = null; public ReadOnlyCollection<Lorvevo.LibV.IntegrationSubsystems.ApplicationPathExtension> AppPaths { get { if (base.GetPackage() == null) throw new InvalidOperationException("Virtual application is not currently associated with any package");var paths = new List<Lorvevo.LibV.IntegrationSubsystems.ApplicationPathExtension>(10); IDictionary<string, object> processedPathIds = new SortedDictionary<string, object>();foreach (var configurationName in base.GetPackage().IntegrationSubsystems.AppPathSubsystem.ConfigurationXmlsInternal.Keys){foreach (var path in base.GetPackage().IntegrationSubsystems.AppPathSubsystem[configurationName].AppPaths){if (!object.Equals(path.Application, this))continue;if (processedPathIds.ContainsKey(path.ToXmlString()))continue;processedPathIds.Add(path.ToXmlString(), null);paths.Add(path);}}return new ReadOnlyCollection<Lorvevo.LibV.IntegrationSubsystems.ApplicationPathExtension>(paths); }} public void RemoveAppPath(Lorvevo.LibV.IntegrationSubsystems.ApplicationPathExtension appPath) {  if (appPath == null) throw new ArgumentNullException("appPath");base.GetPackage().IntegrationSubsystems.AppPathSubsystem[this.SourceConfiguration].Remove(appPath); }
        /// <summary>
        /// Reads only the shortcuts subsystem of this application's own configuration, and matches
        /// by encoded Id string rather than by object identity; shortcuts with no application are
        /// skipped.
        /// </summary>
        public ReadOnlyCollection<Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension> Shortcuts { get { if (base.GetPackage() == null) throw new InvalidOperationException("Virtual application is not currently associated with any package");var result = new List<Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension>(5);foreach (var shortcut in base.GetPackage().IntegrationSubsystems.ShortcutsSubsystem[this.SourceConfiguration].Shortcuts){if (shortcut.Application == null || !string.Equals(shortcut.Application.Id.Encoded, this.Id.Encoded))continue;result.Add(shortcut);}return new ReadOnlyCollection<Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension>(result); }}
        /// <summary>
        /// Removes from the shortcuts subsystem of this application's source configuration only, so
        /// the same shortcut held in another configuration stays there.
        /// </summary>
        public void RemoveShortcut(Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension shortcut) {  if (shortcut == null) throw new ArgumentNullException("shortcut");base.GetPackage().IntegrationSubsystems.ShortcutsSubsystem[this.SourceConfiguration].Remove(shortcut); }
        public Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension AddShortcut(String location, String displayName = null)
        {
            // An empty location is rejected with ArgumentNullException as well, not only null.
            if (String.IsNullOrEmpty(location)) throw new ArgumentNullException("location");
            //1. Create link path
            if (String.IsNullOrEmpty(displayName)) displayName = Name;//Default is to use application name
            displayName = FileNameSanitizer.RemoveInvalidFileNameChars(displayName);//Must not contain invalid characters
            // The sanitized name is checked again because a display name made only of invalid
            // characters becomes empty and would otherwise produce a bare ".lnk" file.
            if (String.IsNullOrEmpty(displayName)) throw new ArgumentException("Display name must contain at least one valid character for file name", displayName);
            // For example, location "C:\Menu" and a Name of "Editor" that the sanitizer leaves
            // unchanged give "C:\Menu\Editor.lnk".
            string actualPath = Path.Combine(location, displayName + ".lnk");

            //2. Create link
            Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension shortcut = new Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension(base.GetPackage());

            // The new shortcut takes its icon and target from this application through their
            // encoded forms, so any path tokens are copied as stored rather than expanded.
            shortcut.Application = this;
            shortcut.LinkFile.Unencoded = actualPath;
            shortcut.IconPath.Encoded = this.Icon.Encoded;
            shortcut.LinkTarget.Encoded = this.Target.Encoded;

            //3. Add link to package configuration
            return AddShortcut(shortcut);
        }
        /// <summary>
        /// Adds a prepared shortcut to this application's configuration; this overload does not set
        /// the shortcut's Application, so callers must do that as the other overload does.
        /// </summary>
        public Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension AddShortcut(Lorvevo.LibV.IntegrationSubsystems.ShortcutExtension shortcutToAdd)
        {
            foreach (var shortcut in base.GetPackage().IntegrationSubsystems.ShortcutsSubsystem[SourceConfiguration].Shortcuts)
            {
                // Link locations are compared case-insensitively on their encoded text, so
                // "C:\Menu\Editor.lnk" and "c:\menu\EDITOR.lnk" count as the same shortcut and the
                // second is refused.
                if (string.Equals(shortcut.LinkFile.Encoded, shortcutToAdd.LinkFile.Encoded, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Shortcut with identical location already stored in configuration!");
                }
            }
            // The subsystem's Add result is returned, which lets callers keep working with
            // whatever object the subsystem stores.
            return base.GetPackage().IntegrationSubsystems.ShortcutsSubsystem[SourceConfiguration].Add(shortcutToAdd);
        }
        /// <summary>
        /// An extension belongs to this application when one of its ProgId shell commands names
        /// this Id; if the ProgId has a CurrentVersionProgId, only that one's commands are checked
        /// and the outer ProgId's own commands are ignored. Each extension is added once, after its
        /// first matching command, and outer XML keys drop repeated entries.
        /// </summary>
        public ReadOnlyCollection<Lorvevo.LibV.IntegrationSubsystems.FileExtension> FileExtensions { get { if (base.GetPackage() == null) throw new InvalidOperationException("Virtual application is not currently associated with any package");var result = new List<Lorvevo.LibV.IntegrationSubsystems.FileExtension>(5);IDictionary<string, object> addedExtensions = new SortedDictionary<string,object>();foreach (var ext in base.GetPackage().IntegrationSubsystems.FileTypeAssociationsSubsystem[SourceConfiguration].FileExtensions){if (ext.ProgId == null)continue;if (ext.ProgId.CurrentVersionProgId != null){if (ext.ProgId.CurrentVersionProgId.ShellCommands == null || ext.ProgId.CurrentVersionProgId.ShellCommands.Count == 0)continue;foreach (var command in ext.ProgId.CurrentVersionProgId.ShellCommands){if (command.Application == null || !string.Equals(command.Application.Id.Encoded, this.Id.Encoded))continue;if (addedExtensions.ContainsKey(ext.GetOuterXml()))continue;addedExtensions.Add(ext.GetOuterXml(), null);result.Add(ext);break;}continue;}if (ext.ProgId.ShellCommands == null || ext.ProgId.ShellCommands.Count == 0)continue;foreach (var command in ext.ProgId.ShellCommands){if (command.Application == null || !string.Equals(command.Application.Id.Encoded, this.Id.Encoded))continue;if (addedExtensions.ContainsKey(ext.GetOuterXml()))continue;addedExtensions.Add(ext.GetOuterXml(), null);result.Add(ext);break;}}return new ReadOnlyCollection<Lorvevo.LibV.IntegrationSubsystems.FileExtension>(result); }}
        /// <summary>
        /// Removes the extension from the file type subsystem of this application's source
        /// configuration only.
        /// </summary>
        public void RemoveFileExtension(Lorvevo.LibV.IntegrationSubsystems.FileExtension extension) {  if (extension == null) throw new ArgumentNullException("extension");base.GetPackage().IntegrationSubsystems.FileTypeAssociationsSubsystem[this.SourceConfiguration].Remove(extension); }
        /// <summary>
        /// Manifest applications read the package's internal scripts and configuration applications
        /// read only the external scripts of their own configuration; scripts are matched on
        /// encoded Id and deduplicated by their XML text.
        /// </summary>
        public ReadOnlyCollection<PackageScript> Scripts { get { if (base.GetPackage() == null) throw new InvalidOperationException("Virtual application is not currently associated with any package");var result = new List<PackageScript>(5);IDictionary<string, object> addedScripts = new SortedDictionary<string,object>();if (string.IsNullOrEmpty(this.SourceConfiguration)){foreach (var script in base.GetPackage().InternalScripts.Scripts){if (script.Application == null)continue;if (!object.Equals(script.Application.Id.Encoded, this.Id.Encoded))continue;if (addedScripts.ContainsKey(script.ToXmlString()))continue;addedScripts.Add(script.ToXmlString(), null);result.Add(script);}}else{foreach (var script in base.GetPackage().ExternalScripts[this.SourceConfiguration].Scripts){if (script.Application == null)continue;if (!object.Equals(script.Application.Id.Encoded, this.Id.Encoded))continue;if (addedScripts.ContainsKey(script.ToXmlString()))continue;addedScripts.Add(script.ToXmlString(), null);result.Add(script);}}return new ReadOnlyCollection<PackageScript>(result); }}
        /// <summary>
        /// The script's Application is set to this before any list is touched, so the same instance
        /// is shared by every list it joins. It goes into the internal list by default, optionally
        /// into every loaded external configuration, and optionally into one named configuration;
        /// an unknown name is silently ignored, and Contains checks avoid adding the same script
        /// twice to a list.
        /// </summary>
        public void AddScript(PackageScript scriptToAdd, bool addToInternalScripts = true, bool addToAllExternalScripts = false, string addToSpecificConfigFileName = null) {  if (scriptToAdd == null) throw new ArgumentNullException("scriptToAdd");scriptToAdd.Application = this;if (addToInternalScripts){if (!base.GetPackage().InternalScripts.Scripts.Contains(scriptToAdd))base.GetPackage().InternalScripts.Scripts.Add(scriptToAdd);}if (addToAllExternalScripts){foreach (var sourcePolicy in base.GetPackage().ExternalScripts.ConfigurationXmlsInternal.Values){if (!sourcePolicy.Scripts.Contains(scriptToAdd))sourcePolicy.Scripts.Add(scriptToAdd);}}if (!string.IsNullOrEmpty(addToSpecificConfigFileName) && base.GetPackage().ExternalScripts.ConfigurationNames.Contains(addToSpecificConfigFileName)){if (!base.GetPackage().ExternalScripts[addToSpecificConfigFileName].Scripts.Contains(scriptToAdd))base.GetPackage().ExternalScripts[addToSpecificConfigFileName].Scripts.Add(scriptToAdd);} }
        /// <summary>
        /// Detaches the script by clearing its Application when it currently points at this Id; it
        /// stays in its script lists, but Scripts no longer returns it because entries without an
        /// application are skipped.
        /// </summary>
        public void RemoveScript(PackageScript scriptToRemove) {  if (scriptToRemove == null) throw new ArgumentNullException("scriptToRemove");if (scriptToRemove.Application == null)return;if (!object.Equals(scriptToRemove.Application.Id.Encoded, this.Id.Encoded))return;scriptToRemove.Application = null; }
        /// <summary>
        /// True for applications made by FindOrCreate from a virtual file path rather than read
        /// from XML.
        /// </summary>
        public bool IsAutoCreated { get { return this.GetAutoCreated(); }}
        internal bool GetAutoCreated() {  return this.isAutoCreated;  }
        internal void SetAutoCreated(bool value) {  this.isAutoCreated = value; }
        /// <summary>
        /// Id is assigned only inside the library; its Encoded text is also the key for equality,
        /// ordering, hashing and every integration lookup.
        /// </summary>
        public ParseableString Id { get { return this.id; } internal set { this.id = value; }}
        /// <summary>
        /// Origin exists only for manifest applications; reading or writing it on a
        /// configuration-defined application throws NotSupportedException.
        /// </summary>
        public VirtualApplicationOrigin? Origin { get { if (!string.IsNullOrEmpty(this.SourceConfiguration)) throw new NotSupportedException("Applications defined in configuration file do not support this property");return this.origin; } set { if (!string.IsNullOrEmpty(this.SourceConfiguration)) throw new NotSupportedException("Applications defined in configuration file do not support this property");this.origin = value; }}
        /// <summary>
        /// Maps to the manifest's TargetInPackage attribute, so like Origin it is refused for
        /// configuration-defined applications.
        /// </summary>
        public bool? IsStoredInPackage { get { if (!string.IsNullOrEmpty(this.SourceConfiguration)) throw new NotSupportedException("Applications defined in configuration file do not support this property");return this.isStoredInPackage; } set { if (!string.IsNullOrEmpty(this.SourceConfiguration)) throw new NotSupportedException("Applications defined in configuration file do not support this property");this.isStoredInPackage = value; }}
        /// <summary>
        /// Target has no setter; callers change the path through its Encoded property, and
        /// configuration-defined applications refuse access because their XML carries no target.
        /// </summary>
        public ParseableString Target { get { if (!string.IsNullOrEmpty(this.SourceConfiguration)) throw new NotSupportedException("Applications defined in configuration file do not support this property");return this.target; }}
        public string SourceConfiguration { get { return this.sourceConfiguration; } internal set { this.sourceConfiguration = value; }}
        /// <summary>
        /// Manifest applications always report true and refuse being set. Configuration
        /// applications return the stored flag, which stays false unless an Enabled attribute or a
        /// caller sets it.
        /// </summary>
        public bool Enabled { get { var configuration = this.SourceConfiguration;if (string.IsNullOrEmpty(configuration))return true;return enabled; } set { var configuration = this.SourceConfiguration;if (string.IsNullOrEmpty(configuration))throw new NotSupportedException("Applications inside the package cannot be enabled or disabled");enabled = value; }}
        public string Name { get { return name; } set { name = value; }}
        public string Version { get { return version; } set { version = value; }}
        /// <summary>
        /// Icon is created empty by the constructor and is normally changed through its Encoded
        /// property rather than replaced.
        /// </summary>
        public ParseableString Icon { get { return icon; } internal set { icon = value; }}
        public string Description { get { return description; } set { description = value; }}
        /// <summary>
        /// Creates empty Target and Icon ParseableStrings up front so later code can assign their
        /// Encoded values without null checks; all of them parse against the package's virtual
        /// filesystem context.
        /// </summary>
        internal VirtualApplication (AppVPackage context, string id) { this.SetPackage(context); this.Id = new ParseableString(id, false, context, ParseContext.VirtualFilesystem); this.target = new ParseableString(null, false, context, ParseContext.VirtualFilesystem);this.Icon = new ParseableString(null, false, context, ParseContext.VirtualFilesystem);}
        public VirtualApplication (AppVPackage parentPackage, String id, String name) : this(parentPackage, id) { this.Name = name; }
        public VirtualApplication (AppVPackage parentPackage, String id, String name, String version) : this(parentPackage, id, name) { this.Version = version; }
        /// <summary>
        /// Chains to the id constructor to get the empty ParseableStrings, then takes one of two
        /// branches. A configuration name leads to ReadDynamicConfiguration and nothing else;
        /// otherwise the manifest needs an Id attribute and an appv:Target element. Origin uses
        /// Enum.Parse and TargetInPackage uses bool.Parse, so bad values throw.
        /// </summary>
        internal VirtualApplication (AppVPackage context, XmlNode node, XmlNamespaceManager namespaceManager, string sourceConfiguration) : this(context, null) { this.SetPackage(context);this.SourceConfiguration = sourceConfiguration;if (!string.IsNullOrEmpty(sourceConfiguration)){ReadDynamicConfiguration(context, node, namespaceManager);return;}if (!XmlHelper.HasAttribute(node, "Id")) { throw new MissingAppxManifestAttributeException("Id"); }this.Id.Encoded = XmlHelper.Attr(node, "Id", null);var targetNode = node.SelectSingleNode("appv:Target", namespaceManager);if (targetNode == null) { throw new MissingAppxManifestElementException("appv:Target"); }var targetPathEncoded = targetNode.InnerText;this.Target.Encoded = targetPathEncoded;this.ExtractVisualElements(node, namespaceManager);if (XmlHelper.HasAttribute(node, "Origin")) { this.Origin = (VirtualApplicationOrigin) Enum.Parse(typeof (VirtualApplicationOrigin), XmlHelper.Attr(node, "Origin", null)); }if (XmlHelper.HasAttribute(node, "TargetInPackage")) { this.IsStoredInPackage =  bool.Parse(XmlHelper.Attr(node, "TargetInPackage", null)); }}
        /// <summary>
        /// Name "Editor" with Version "2.1" gives "Editor 2.1"; with no name the encoded and
        /// unencoded Id are shown together, for example "path (expanded path)".
        /// </summary>
        public override string ToString() { if (!String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Version)) return Name + " " + Version; if (!String.IsNullOrEmpty(Name)) return Name; return String.Format("{0} ({1})", Id.Encoded, Id.Unencoded); }
        /// <summary>
        /// Hides the base GetPackage and returns this application's serialized XML, which
        /// CompareToExact compares; other members use base.GetPackage() to reach the owning
        /// package.
        /// </summary>
        internal new string GetPackage()
        {
            var configured = this.BuildPackageNode("appv");
            return configured.OuterXml;
        }

        /// <summary>
        /// Builds the XML element for this application through the package's element helpers, and
        /// hands configuration-defined applications to BuildConfigurationNode.
        /// </summary>
        internal XmlNode BuildPackageNode(string defaultNamespaceAlias = "appv")
        {
            if (!string.IsNullOrEmpty(SourceConfiguration))
                return BuildConfigurationNode(defaultNamespaceAlias);

            var applicationNode = base.GetPackage().AppendElement("Application", null, base.GetPackage().GetNamespaceMap()[defaultNamespaceAlias], "appv");
            base.GetPackage().AppendAttribute("Id", applicationNode).InnerText = Id.Encoded;
            if (Origin != null)
            {
                base.GetPackage().AppendAttribute("Origin", applicationNode).InnerText = Origin.Value.ToString();
            }
            if (IsStoredInPackage != null)
            {
                // bool.ToString gives "True" or "False", so it is lowercased to the "true"/"false"
                // form written to the attribute.
                base.GetPackage().AppendAttribute("TargetInPackage", applicationNode).InnerText = IsStoredInPackage.Value.ToString(CultureInfo.InvariantCulture).ToLowerInvariant();
            }

            // Target is always written, even when empty, because the XML constructor refuses a
            // manifest application without a Target element.
            base.GetPackage().AppendElement("Target", applicationNode, null, "appv").InnerText = Target.Encoded;

            var visualElementsNode = base.GetPackage().AppendElement("VisualElements", applicationNode, null, "appv");
            base.GetPackage().AppendElement("Name", visualElementsNode, null, "appv").InnerText = Name;
            // Name is always written, but Version, Icon and Description are left out when empty.
            if (!string.IsNullOrEmpty(Version)) base.GetPackage().AppendElement("Version", visualElementsNode, null, "appv").InnerText = Version;
            if (!string.IsNullOrEmpty(Icon.Encoded)) base.GetPackage().AppendElement("Icon", visualElementsNode, null, "appv").InnerText = Icon.Encoded;
            if (!string.IsNullOrEmpty(Description)) base.GetPackage().AppendElement("Description", visualElementsNode, null, "appv").InnerText = Description;

            return applicationNode;
        }

        internal XmlNode BuildConfigurationNode(string defaultNamespaceAlias = "appv")
        {
            // Configuration elements carry Id, Enabled and visual elements but no Target, Origin
            // or TargetInPackage.
            var applicationNode = base.GetPackage().AppendElement("Application", null, base.GetPackage().GetNamespaceMap()[defaultNamespaceAlias], "appv");
            base.GetPackage().AppendAttribute("Id", applicationNode).InnerText = Id.Encoded;
            // Enabled is always written explicitly, so a default false becomes "false" in the
            // output.
            base.GetPackage().AppendAttribute("Enabled", applicationNode).InnerText = Enabled ? "true" : "false";

            var visualElementsNode = base.GetPackage().AppendElement("VisualElements", applicationNode, null, "appv");
            base.GetPackage().AppendElement("Name", visualElementsNode, null, "appv").InnerText = Name;
            if (!string.IsNullOrEmpty(Version)) base.GetPackage().AppendElement("Version", visualElementsNode, null, "appv").InnerText = Version;
            // Unlike the manifest form, Icon and Description elements are always present here and
            // are left empty when there is no value.
            if (!string.IsNullOrEmpty(Icon.Encoded)) base.GetPackage().AppendElement("Icon", visualElementsNode, null, "appv").InnerText = Icon.Encoded;
            else base.GetPackage().AppendElement("Icon", visualElementsNode, null, "appv");
            if (!string.IsNullOrEmpty(Description)) base.GetPackage().AppendElement("Description", visualElementsNode, null, "appv").InnerText = Description;
            else base.GetPackage().AppendElement("Description", visualElementsNode, null, "appv");

            return applicationNode;
        }

        /// <summary>
        /// Reads the optional visual elements below appv:VisualElements and copies them onto this
        /// application.
        /// </summary>
        private void ExtractVisualElements(XmlNode appNode, XmlNamespaceManager nsmgr)
        {
            var visualElements = appNode.SelectNodes("appv:VisualElements/*", nsmgr);

            string name = null;
            string version = null;
            string icon = null;
            string description = null;

            // With no visual elements at all, the existing Name and Version stay as they were.
            if (visualElements == null || visualElements.Count == 0)
                return;//Element is optional

            // Element names are matched by local name only and unknown elements are ignored; if a
            // name repeats, the last one wins.
            foreach (XmlNode element in visualElements)
            {
                switch (element.LocalName)
                {
                    case "Name":
                        name = element.InnerText;
                        break;
                    case "Version":
                        version = element.InnerText;
                        break;
                    case "Icon":
                        icon = element.InnerText;
                        break;
                    case "Description":
                        description = element.InnerText;
                        break;
                }
            }

            // Name and Version are overwritten even when missing, so they become null, while Icon
            // and Description keep their previous values unless a non-empty one was found.
            Name = name;
            Version = version;
            if (!string.IsNullOrEmpty(icon))
            {
                Icon.Encoded = icon;
            }
            if (!string.IsNullOrEmpty(description))
            {
                Description = description;
            }
        }



        /// <summary>
        /// Fills a configuration-defined application; it depends on SourceConfiguration being set
        /// beforehand, otherwise the Enabled setter would throw.
        /// </summary>
        internal void ReadDynamicConfiguration(AppVPackage context, XmlNode node, XmlNamespaceManager nsmgr)
        {
            if (!XmlHelper.HasAttribute(node, "Id"))
            {
                throw new MissingDynamicConfigurationAttributeException("Id");
            }
            // The Id is mandatory here just as in the manifest, but the exception type says it is
            // a dynamic configuration attribute.
            Id.Encoded = XmlHelper.Attr(node, "Id", null);

            ExtractVisualElements(node, nsmgr);

            if (XmlHelper.HasAttribute(node, "Enabled"))
            {
                bool isEnabled = false;
                // TryParse accepts "true"/"false" in any case; anything else such as "1" is
                // reported as invalid attribute data instead of a format exception.
                if (!bool.TryParse(XmlHelper.Attr(node, "Enabled", null), out isEnabled))
                {
                    throw new InvalidDynamicConfigurationAttributeDataException("Enabled");
                }
                Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Decodes one application node using the subsystem's configuration name and adds it to
        /// that subsystem; any failure in decoding is wrapped in AppxManifestDecodingException, and
        /// no application is added.
        /// </summary>
        internal static void DecodeAndRegister(XmlNode appNode, XmlNamespaceManager nsmgr, AppVPackage appVPackage, Lorvevo.LibV.IntegrationSubsystems.ApplicationsSubsystem subsystem)
        {
            try
            {
                VirtualApplication app = new VirtualApplication(appVPackage, appNode, nsmgr, subsystem.Configuration);

                subsystem.applications.Add(app);
            }
            catch (Exception ex)
            {
                throw new AppxManifestDecodingException("Could not decode App-V virtual application!", ex);
            }
        }

        /// <summary>
        /// Resolves a normalized virtual path to an application: first by Id in the given
        /// subsystem, then in the package subsystem when a configuration was given, and otherwise
        /// by creating one if the virtual filesystem holds that file. It returns null when the file
        /// is not found.
        /// </summary>
        internal static VirtualApplication FindOrCreate(AppVPackage appVPackage, string normalizedVirtualPath, Lorvevo.LibV.IntegrationSubsystems.ApplicationsSubsystem subsystem = null)
        {
            // A null subsystem means the package's internal, configuration-less subsystem.
            if (subsystem == null) subsystem = appVPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal;//Default is to default configuration

            //Look for application with same id as the virtual path
            foreach (var app in subsystem.Applications)
                if (!String.IsNullOrEmpty(app.Id.Encoded) && String.Compare(app.Id.Encoded, normalizedVirtualPath, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return app;//Found app by same id/virtual path, use existing application

            //Look for existing application
            if (!String.IsNullOrEmpty(subsystem.Configuration))//When in user configuration, check package configuration first to see if application is already there
                foreach (var app in appVPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications)
                    if (!String.IsNullOrEmpty(app.Id.Encoded) && String.Compare(app.Id.Encoded, normalizedVirtualPath, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return app;//Found app by same id/virtual path, use app that is defined in package configuration

            // The new application uses the virtual path as its Id, so FindOrCreate for the same
            // path later finds it again.
            VirtualApplication newApp = new VirtualApplication(appVPackage, normalizedVirtualPath);
            // Created as a manifest application so that Target and IsStoredInPackage can be set
            // even when the call came from a configuration.
            newApp.SourceConfiguration = null;
            newApp.SetAutoCreated(true);

            // Nothing is registered when the file is missing, so no partly built application is
            // left behind.
            if (!appVPackage.VirtualEnvironment.Filesystem.FilesystemContainsFile(newApp.Id))
                return null;//Not found in the virtual filesystem either

            try
            {
                // For example "VFS\Apps\tool.exe" becomes the name "tool.exe"; a failure here is
                // only logged and the application is kept without a name.
                newApp.Name = System.IO.Path.GetFileName(normalizedVirtualPath);
            }
            catch (Exception ex) { InternalLogStore.Record(ex); }
            // The target is the same path as the Id.
            newApp.Target.Encoded = normalizedVirtualPath;
            // IsStoredInPackage is set to true only when the caller asked for the package
            // subsystem.
            if (string.IsNullOrEmpty(subsystem.Configuration)) { newApp.IsStoredInPackage = true; }//When in package configuration (and thus not a user configuration), set as stored in package

            // The manifest copy is always registered in the internal subsystem, even when the
            // caller asked for a configuration.
            appVPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal.applications.Add(newApp);
            if (!String.IsNullOrEmpty(subsystem.Configuration))
            {
                // For a configuration, a clone built from the manifest copy's XML is added there
                // and returned, so the caller gets the configuration entry.
                VirtualApplication clone = newApp.Clone(subsystem.Configuration);
                subsystem.applications.Add(clone);
                return clone;
            }

            return newApp;
        }

        //------------------------
        //  Implement important interfaces
        //------------------------
        int IComparable<VirtualApplication>.CompareTo(VirtualApplication other) { return String.Compare(this.Id.Encoded, other.Id.Encoded, StringComparison.InvariantCulture); }
        /// <summary>
        /// Ordering and equality use only the encoded Id with invariant-culture, case-sensitive
        /// comparison, unlike the case-insensitive Id lookup in FindOrCreate.
        /// </summary>
        bool IEquatable<VirtualApplication>.Equals(VirtualApplication that) { return (this as IComparable<VirtualApplication>).CompareTo(that) == 0; }

        /// <summary>
        /// Compares full serialized XML, so two applications with the same Id but different Name,
        /// Version or flags differ here though Equals treats them as equal.
        /// </summary>
        public int CompareToExact(VirtualApplication other) { return string.Compare(this.GetPackage(), other.GetPackage(), StringComparison.InvariantCulture); }
        public bool EqualsExact(VirtualApplication other) { return this.CompareToExact(other) == 0; }

        /// <summary>
        /// The ICloneable form clones into the package manifest by passing a null configuration.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone(null);
        }

        public override int GetHashCode()
        {
            // The hash follows the encoded Id, matching Equals.
            return Id.Encoded == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Id.Encoded);
        }

        /// <summary>
        /// Non-VirtualApplication objects and null are never equal; otherwise the result follows
        /// the Id comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is VirtualApplication)) return false;

            return (this as IEquatable<VirtualApplication>).Equals((VirtualApplication)obj);
        }

        //------------------------
        //  Public methods
        //------------------------

        public VirtualApplication Clone(string targetConfiguration)
        {
            // A named target configuration must already be loaded in the package's sources; null
            // or empty means the package manifest.
            if (!String.IsNullOrEmpty(targetConfiguration))
            {
                if (!base.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration)) { throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration"); }
            }

            // Cloning works by serializing this application and reparsing the XML, so only fields
            // written by BuildPackageNode carry over.
            XmlNode xmlNode = this.BuildPackageNode("appv");

            // The package's attached data is passed as the namespace manager for reparsing, and
            // the target configuration decides which constructor branch reads the node.
            return new VirtualApplication(base.GetPackage(), xmlNode, base.GetPackage().GetAttachedData(), targetConfiguration);
        }
    }//End of class VirtualApplication
}
