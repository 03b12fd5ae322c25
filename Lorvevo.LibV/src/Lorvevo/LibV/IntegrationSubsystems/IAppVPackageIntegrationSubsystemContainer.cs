/*
 * Builds the integration subsystems of a virtual application package and, once loading is done,
 * turns the names and GUIDs that loading left on objects as attached data into object links. The
 * constructor creates one collection per subsystem kind and seeds each with a single subsystem
 * under the empty-string key. ResolveReferences then reads the collections for one group name and
 * links items by name or GUID. First it links current-version ProgIds, then application
 * capabilities, file extensions (also those nested in ActiveX controls), COM interfaces and
 * classes, and on format 5.2 or later shell extensions, ActiveX controls and browser plugins. Each
 * ProgId it creates goes into the shared, lowercase-keyed programmaticIdentifiers table, so later
 * steps reuse it; some other placeholder kinds are not stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Lorvevo.LibV.Data;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Holds one SubsystemsCollection per integration kind for a package, plus a hidden collection
    /// of class-registration subsystems that holds the ProgId and AppId tables used during
    /// resolution.
    /// </summary>
    public class AppVPackageIntegrationSubsystems : AppVPackageObjectBase
    {
        /// <summary>
        /// Backing store for the class-registration collection; every internal getter below returns
        /// this same instance, and only SetProgIdsSubsystems replaces it.
        /// </summary>
        private SubsystemsCollection<ClassRegistrationSubsystem> progIdsSubsystems;

        /// <summary>
        /// Publicly readable but only settable inside the assembly; the constructor assigns every
        /// one of these, so each is non-null right after construction unless internal code later
        /// replaces it.
        /// </summary>
        public SubsystemsCollection<AppPathSubsystem> AppPathSubsystem { get; internal set; }
        public SubsystemsCollection<EnvironmentVariableSubsystem> EnvironmentVariableSubsystem { get; internal set; }
        public SubsystemsCollection<ShortcutsSubsystem> ShortcutsSubsystem { get; internal set; }
        public SubsystemsCollection<ComSubsystem> ComSubsystem { get; internal set; }
        public SubsystemsCollection<SoftwareClientsSubsystem> SoftwareClientsSubsystem { get; internal set; }
        public SubsystemsCollection<ApplicationCapabilitiesSubsystem> ApplicationCapabilitiesSubsystem { get; internal set; }
        public SubsystemsCollection<ObjectsSubsystem> ObjectsSubsystem { get; internal set; }
        public SubsystemsCollection<UrlProtocolHandlerSubsystem> UrlProtocolHandlerSubsystem { get; internal set; }
        public SubsystemsCollection<VirtualFilesystemSubsystem> FilesystemSubsystem { get; internal set; }
        public SubsystemsCollection<VirtualRegistrySubsystem> RegistrySubsystem { get; internal set; }
        public SubsystemsCollection<FileTypeAssociationsSubsystem> FileTypeAssociationsSubsystem { get; internal set; }
        public SubsystemsCollection<ServicesSubsystem> ServicesSubsystem { get; internal set; }
        public SubsystemsCollection<FontsSubsystem> FontsSubsystem { get; internal set; }
        public SubsystemsCollection<ApplicationsSubsystem> ApplicationsSubsystem { get; internal set; }
        public SubsystemsCollection<ShellSubsystem> ShellSubsystem { get; internal set; }
        public SubsystemsCollection<ShellExtensionsSubsystem> ShellExtensionsSubsystem { get; internal set; }
        public SubsystemsCollection<SxSAssemblyExtensionsSubsystem> SxSAssembliesSubsystem { get; internal set; }
        public SubsystemsCollection<ActiveXControlsSubsystem> ActiveXSubsystem { get; internal set; }
        public SubsystemsCollection<BrowserPluginsSubsystem> BrowserPluginSubsystem { get; internal set; }

        /// <summary>
        /// Hides the base GetPackage with the new modifier, so inside this class an unqualified
        /// GetPackage() yields the class-registration collection, and base.GetPackage() must be
        /// written wherever the owning package itself is needed.
        /// </summary>
        internal new SubsystemsCollection<ClassRegistrationSubsystem> GetPackage()
        {
            return progIdsSubsystems;
        }

        // The ProgId/AppId registries per configuration, under the names their users give them
        internal SubsystemsCollection<ClassRegistrationSubsystem> GetSubsystemRegistry() { return progIdsSubsystems; }
        /// <summary>
        /// All six of these getters return the same field instance, so a ProgId added through one
        /// of them is visible through all the others.
        /// </summary>
        internal SubsystemsCollection<ClassRegistrationSubsystem> GetSubsystems() { return progIdsSubsystems; }
        internal SubsystemsCollection<ClassRegistrationSubsystem> GetInternal() { return progIdsSubsystems; }
        internal SubsystemsCollection<ClassRegistrationSubsystem> GetChildPackageData() { return progIdsSubsystems; }
        internal SubsystemsCollection<ClassRegistrationSubsystem> GetConfigurations() { return progIdsSubsystems; }
        internal SubsystemsCollection<ClassRegistrationSubsystem> GetClassRegistrationSubsystem() { return progIdsSubsystems; }

        /// <summary>
        /// Replaces the collection outright; a reference obtained earlier from one of the getters
        /// keeps pointing at the old instance.
        /// </summary>
        internal void SetProgIdsSubsystems(SubsystemsCollection<ClassRegistrationSubsystem> value)
        {
            progIdsSubsystems = value;
        }

        /// <summary>
        /// Every collection gets exactly one entry keyed by String.Empty, holding a subsystem
        /// constructed with the package and an empty name; other entries can only come from code
        /// that adds to subsystemsByName later.
        /// </summary>
        internal AppVPackageIntegrationSubsystems(AppVPackage package)
        {
            // Runs first because every subsystem created below is given base.GetPackage() as its
            // package.
            SetPackage(package);

            SetProgIdsSubsystems(new SubsystemsCollection<ClassRegistrationSubsystem>());
            // GetPackage() here is the hiding version, so this seeds the collection just stored at
            // the line above; reversing the two lines would dereference a null field.
            GetPackage().subsystemsByName.Add(String.Empty, new ClassRegistrationSubsystem(base.GetPackage(), String.Empty));

            this.ApplicationCapabilitiesSubsystem = new SubsystemsCollection<ApplicationCapabilitiesSubsystem>();
            this.ApplicationCapabilitiesSubsystem.subsystemsByName.Add(String.Empty, new ApplicationCapabilitiesSubsystem(base.GetPackage(), String.Empty));
            this.AppPathSubsystem = new SubsystemsCollection<AppPathSubsystem>();
            this.AppPathSubsystem.subsystemsByName.Add(String.Empty, new AppPathSubsystem(base.GetPackage(), String.Empty));
            this.ComSubsystem = new SubsystemsCollection<ComSubsystem>();
            this.ComSubsystem.subsystemsByName.Add(String.Empty, new ComSubsystem(base.GetPackage(), String.Empty));
            this.EnvironmentVariableSubsystem = new SubsystemsCollection<EnvironmentVariableSubsystem>();
            this.EnvironmentVariableSubsystem.subsystemsByName.Add(String.Empty, new EnvironmentVariableSubsystem(base.GetPackage(), String.Empty));
            this.FontsSubsystem = new SubsystemsCollection<FontsSubsystem>();
            this.FontsSubsystem.subsystemsByName.Add(String.Empty, new FontsSubsystem(base.GetPackage(), String.Empty));
            this.FileTypeAssociationsSubsystem = new SubsystemsCollection<FileTypeAssociationsSubsystem>();
            this.FileTypeAssociationsSubsystem.subsystemsByName.Add(String.Empty, new FileTypeAssociationsSubsystem(base.GetPackage(), String.Empty));
            this.ObjectsSubsystem = new SubsystemsCollection<ObjectsSubsystem>();
            this.ObjectsSubsystem.subsystemsByName.Add(String.Empty, new ObjectsSubsystem(base.GetPackage(), String.Empty));
            this.ServicesSubsystem = new SubsystemsCollection<ServicesSubsystem>();
            this.ServicesSubsystem.subsystemsByName.Add(String.Empty, new ServicesSubsystem(base.GetPackage(), String.Empty));
            this.ShortcutsSubsystem = new SubsystemsCollection<ShortcutsSubsystem>();
            this.ShortcutsSubsystem.subsystemsByName.Add(String.Empty, new ShortcutsSubsystem(base.GetPackage(), String.Empty));
            this.SoftwareClientsSubsystem = new SubsystemsCollection<SoftwareClientsSubsystem>();
            this.SoftwareClientsSubsystem.subsystemsByName.Add(String.Empty, new SoftwareClientsSubsystem(base.GetPackage(), String.Empty));
            this.UrlProtocolHandlerSubsystem = new SubsystemsCollection<UrlProtocolHandlerSubsystem>();
            this.UrlProtocolHandlerSubsystem.subsystemsByName.Add(String.Empty, new UrlProtocolHandlerSubsystem(base.GetPackage(), String.Empty));

            this.FilesystemSubsystem = new SubsystemsCollection<VirtualFilesystemSubsystem>();
            this.FilesystemSubsystem.subsystemsByName.Add(String.Empty, new VirtualFilesystemSubsystem(base.GetPackage(), String.Empty));
            this.RegistrySubsystem = new SubsystemsCollection<VirtualRegistrySubsystem>();
            // The registry subsystem is the one constructor here that takes a third argument,
            // passed as null.
            this.RegistrySubsystem.subsystemsByName.Add(String.Empty, new VirtualRegistrySubsystem(base.GetPackage(), String.Empty, null));

            this.ApplicationsSubsystem = new SubsystemsCollection<ApplicationsSubsystem>();
            this.ApplicationsSubsystem.subsystemsByName.Add(String.Empty, new ApplicationsSubsystem(base.GetPackage(), String.Empty));

            this.ShellSubsystem = new SubsystemsCollection<ShellSubsystem>();
            this.ShellSubsystem.subsystemsByName.Add(String.Empty, new ShellSubsystem(base.GetPackage(), String.Empty));
            this.ShellExtensionsSubsystem = new SubsystemsCollection<ShellExtensionsSubsystem>();
            this.ShellExtensionsSubsystem.subsystemsByName.Add(String.Empty, new ShellExtensionsSubsystem(base.GetPackage(), String.Empty));
            this.SxSAssembliesSubsystem = new SubsystemsCollection<SxSAssemblyExtensionsSubsystem>();
            this.SxSAssembliesSubsystem.subsystemsByName.Add(String.Empty, new SxSAssemblyExtensionsSubsystem(base.GetPackage(), String.Empty));
            this.ActiveXSubsystem = new SubsystemsCollection<ActiveXControlsSubsystem>();
            this.ActiveXSubsystem.subsystemsByName.Add(String.Empty, new ActiveXControlsSubsystem(base.GetPackage(), String.Empty));
            this.BrowserPluginSubsystem = new SubsystemsCollection<BrowserPluginsSubsystem>();
            this.BrowserPluginSubsystem.subsystemsByName.Add(String.Empty, new BrowserPluginsSubsystem(base.GetPackage(), String.Empty));
        }

        // Do final processing on the package once everything two files has been loaded
        // This allows the built in links and helper links to be created once all of the objects have been inflated
        internal void ResolveReferences(String groupname = null)
        {
            // The group name selects the entry of each collection through its indexer, and the
            // same name is used for the ProgId table, software clients, capabilities, file types,
            // COM and shell extensions below.
            ClassRegistrationSubsystem internals = this.GetPackage()[groupname];

            // Collects external ProgIds made for missing current-version targets; they are added
            // to programmaticIdentifiers only after the loop, so the table whose Values are being
            // enumerated stays unchanged during enumeration.
            List<ProgrammaticIdentifier> helperlinks = new List<ProgrammaticIdentifier>(internals.programmaticIdentifiers.Count);
            foreach (ProgrammaticIdentifier progid in internals.programmaticIdentifiers.Values)
            {
                // The attached data is expected to be the current-version ProgId name as a string;
                // a ProgId already linked is skipped, so a repeated call does not relink it.
                if (progid.GetAttachedData() != null && progid.CurrentVersionProgId == null)
                {
                    // The as-cast yields null for non-string data, which the empty check below
                    // then skips along with empty names.
                    String currentversion = progid.GetAttachedData() as String;
                    if (!String.IsNullOrEmpty(currentversion))
                    {
                        // Table keys are lowercased names, so a name such as "App.Doc.2" is found
                        // under "app.doc.2" regardless of its original case.
                        if (internals.programmaticIdentifiers.ContainsKey(currentversion.ToLowerInvariant()))
                        {
                            progid.CurrentVersionProgId = internals.programmaticIdentifiers[currentversion.ToLowerInvariant()];
                        }
                        else
                        {
                            // A name missing from the table may already have a placeholder from an
                            // earlier ProgId in this loop; reusing it keeps one shared object per
                            // missing name and avoids adding two entries with the same key below.
                            foreach (ProgrammaticIdentifier pid in helperlinks)
                            {
                                if (pid.Name.Equals(currentversion, StringComparison.InvariantCultureIgnoreCase) == true)
                                {
                                    progid.CurrentVersionProgId = pid;
                                    break;
                                }
                            }

                            if (progid.CurrentVersionProgId == null)
                            {
                                // The new ProgId is flagged as external to the package because
                                // nothing in the loaded data defined it.
                                ProgrammaticIdentifier pid = new ProgrammaticIdentifier(base.GetPackage());
                                pid.Name = currentversion;
                                pid.IsExternalToAppVPackage = true;
                                progid.CurrentVersionProgId = pid;

                                helperlinks.Add(pid);
                            }
                        }
                    }
                }
            }

            // Registering the placeholders here makes them findable by the capability,
            // file-extension and COM steps that follow.
            if (helperlinks.Count > 0)
            {
                // Largely as a result of shrinking the app-v package, there are LOTS of 
                // missing package references for progIds, so we will pre-emptively create them here
                // Some shrunk packages might also have implicitly dependent links that are separatedd out
                // into their own packages, so preemptive linking may not always work.
                foreach (ProgrammaticIdentifier pid in helperlinks)
                {
                    // Stored under the lowercased name, matching the lookup convention used
                    // everywhere else in this class.
                    internals.programmaticIdentifiers.Add(pid.Name.ToLowerInvariant(), pid);
                }
            }

            // Only the email-client list of this subsystem is consulted, inside
            // ResolveConfigurationProgIds.
            SoftwareClientsSubsystem swClientSub = this.SoftwareClientsSubsystem[groupname];
            ApplicationCapabilitiesSubsystem acSubsystem = this.ApplicationCapabilitiesSubsystem[groupname];

            if (acSubsystem != null)
            {
                // Both the normal and the Wow64 configuration of a capability are resolved the
                // same way, and the application registration is resolved even when neither
                // configuration exists.
                foreach (ApplicationCapabilitiesExtension ace in acSubsystem.ApplicationCapabilities)
                {
                    if (ace.Configuration != null)
                    {
                        ResolveConfigurationProgIds(ace.Configuration, internals, swClientSub, acSubsystem);
                    }

                    if (ace.ConfigurationWow64 != null)
                    {
                        ResolveConfigurationProgIds(ace.ConfigurationWow64, internals, swClientSub, acSubsystem);
                    }

                    ResolveApplicationRegistrationProgId(ace, internals, swClientSub, acSubsystem);
                }
            }

            // The same FileTypeAssociationsSubsystem receives the ProgIds used by ActiveX file
            // extensions below, so its tracking list covers both sources.
            FileTypeAssociationsSubsystem ftaSubsystem = this.FileTypeAssociationsSubsystem[groupname];
            foreach (FileExtension fe in ftaSubsystem.FileExtensions)
            {
                ResolveFileExtensionProgIds(fe, internals, ftaSubsystem);
            }

            // Handle ActiveX OpenWithProgIds the same as FileExtensions
            if (base.GetPackage().Properties.FormatVersion >= AppVPackageFormatVersion.v5_Dash_2)
            {
                // ActiveX controls are taken from the collection's Internal member rather than
                // from the groupname entry used elsewhere.
                ActiveXControlsSubsystem axSubsystem = this.ActiveXSubsystem.Internal;
                foreach (ActiveXControlExtension ax in axSubsystem.ActiveXControls)
                {
                    if (ax.Registrations.Count == 0)
                        continue;

                    foreach (ActiveXRegistration reg in ax.Registrations)
                    {
                        if (reg.RegistrationData.Count == 0 || reg.RegistrationData.Count <= 0)
                            continue;

                        foreach (ActiveXRegistrationData regdata in reg.RegistrationData)
                        {
                            if (regdata.FileExtensions.Count == 0)
                                continue;

                            // Each nested FileExtension goes through the same resolution as
                            // top-level file extensions, including lowercase keying and
                            // placeholder creation.
                            foreach (FileExtension fe in regdata.FileExtensions)
                            {
                                ResolveFileExtensionProgIds(fe, internals, ftaSubsystem);
                            }
                        }
                    }
                }
            }

            // COM interfaces carry a TypeLibraryIdHolder as attached data; it is detached before
            // use, so each interface is resolved at most once.
            ComSubsystem comSub = this.ComSubsystem[groupname];
            foreach (ComInterface ci in comSub.Interfaces)
            {
                if (ci.GetAttachedData() != null)
                {
                    // A direct cast, so attached data of any other type throws
                    // InvalidCastException here.
                    TypeLibraryIdHolder attachedData = (TypeLibraryIdHolder)ci.GetAttachedData();
                    ci.SetAttachedData(null);

                    // If missing the TypeLibrary record it if possible
                    if (ci.TypeLibrary == null && attachedData.TypeLibraryId.IsEmptyGuid == false)
                    {
                        if (comSub.Typelibs.ContainsKey(attachedData.TypeLibraryId) == true)
                        {
                            ci.TypeLibrary = comSub.Typelibs[attachedData.TypeLibraryId];
                        }
                        else
                        {
                            // The placeholder type library is not stored in Typelibs, so each
                            // interface naming the same missing id gets its own separate object.
                            ci.TypeLibrary = new ComTypeLibrary(base.GetPackage());
                            ci.TypeLibrary.Id = attachedData.TypeLibraryId;
                            ci.TypeLibrary.IsExternalToAppVPackage = true;
                        }
                    }
                }
            }

            foreach (ComClass cc in comSub.Classes)
            {
                if (((AppVPackageObjectBase)cc).GetAttachedData() != null)
                {
                    // Fields of the record map to links as follows: Title to ProgId, Summary to
                    // VersionIndependentProgId, ClassGuid to TypeLibrary, InterfaceGuid to
                    // AutoConvertTo, CategoryGuid to AutoTreatAs, TypeLibGuid to TreatAs and Token
                    // to AppId.
                    ComRegistrationRecord attachedData = (ComRegistrationRecord)((AppVPackageObjectBase)cc).GetAttachedData();
                    cc.SetAttachedData(null);

                    // Win32 classes resolve their class links against Classes32 and every other
                    // bitness against Classes64; this table is used only for AutoConvertTo,
                    // AutoTreatAs and TreatAs.
                    IDictionary<ComGuid, ComClass> Classes = cc.Bitness == ComPlatform.Win32 ? comSub.Classes32 : comSub.Classes64;

                    // Unlike type-library and class placeholders, a ProgId placeholder is added to
                    // the table, so two classes titled "Foo.Bar" and "foo.bar" end up sharing one
                    // ProgId object.
                    if (cc.ProgId == null && attachedData.Title != null)
                    {
                        if (internals.programmaticIdentifiers.ContainsKey(attachedData.Title.ToLowerInvariant()))
                        {
                            cc.ProgId = internals.programmaticIdentifiers[attachedData.Title.ToLowerInvariant()];
                        }
                        else
                        {
                            cc.ProgId = new ProgrammaticIdentifier(base.GetPackage());
                            cc.ProgId.Name = attachedData.Title;
                            cc.ProgId.IsExternalToAppVPackage = true;
                            internals.programmaticIdentifiers.Add(attachedData.Title.ToLowerInvariant(), cc.ProgId);
                        }
                    }

                    // Resolved exactly like ProgId above, sharing the same table, so a name used
                    // as both a ProgId and a version-independent ProgId yields one object.
                    if (cc.VersionIndependentProgId == null && attachedData.Summary != null)
                    {
                        if (internals.programmaticIdentifiers.ContainsKey(attachedData.Summary.ToLowerInvariant()))
                        {
                            cc.VersionIndependentProgId = internals.programmaticIdentifiers[attachedData.Summary.ToLowerInvariant()];
                        }
                        else
                        {
                            cc.VersionIndependentProgId = new ProgrammaticIdentifier(base.GetPackage());
                            cc.VersionIndependentProgId.Name = attachedData.Summary;
                            cc.VersionIndependentProgId.IsExternalToAppVPackage = true;
                            internals.programmaticIdentifiers.Add(attachedData.Summary.ToLowerInvariant(), cc.VersionIndependentProgId);
                        }
                    }

                    // The class's type library is looked up in Typelibs by attachedData.ClassGuid.
                    if (cc.TypeLibrary == null && attachedData.ClassGuid.IsEmptyGuid == false)
                    {
                        if (comSub.Typelibs.ContainsKey(attachedData.ClassGuid) == true)
                        {
                            cc.TypeLibrary = comSub.Typelibs[attachedData.ClassGuid];
                        }
                        else
                        {
                            cc.TypeLibrary = new ComTypeLibrary(base.GetPackage());
                            cc.TypeLibrary.Id = attachedData.ClassGuid;
                            cc.TypeLibrary.IsExternalToAppVPackage = true;
                        }
                    }

                    // A missing target yields an external ComClass carrying only the id; it is not
                    // added to Classes, so each referencing class gets its own placeholder.
                    if (cc.AutoConvertTo == null && attachedData.InterfaceGuid.IsEmptyGuid == false)
                    {
                        if (Classes.ContainsKey(attachedData.InterfaceGuid) == true)
                        {
                            cc.AutoConvertTo = Classes[attachedData.InterfaceGuid];
                        }
                        else
                        {
                            cc.AutoConvertTo = new ComClass(base.GetPackage());
                            cc.AutoConvertTo.Id = attachedData.InterfaceGuid;
                            cc.AutoConvertTo.IsExternalToAppVPackage = true;
                        }
                    }

                    // Same lookup-or-placeholder rule as AutoConvertTo, using CategoryGuid.
                    if (cc.AutoTreatAs == null && attachedData.CategoryGuid.IsEmptyGuid == false)
                    {
                        if (Classes.ContainsKey(attachedData.CategoryGuid) == true)
                        {
                            cc.AutoTreatAs = Classes[attachedData.CategoryGuid];
                        }
                        else
                        {
                            cc.AutoTreatAs = new ComClass(base.GetPackage());
                            cc.AutoTreatAs.Id = attachedData.CategoryGuid;
                            cc.AutoTreatAs.IsExternalToAppVPackage = true;
                        }
                    }

                    // Same rule again, using TypeLibGuid against the bitness-matched class table.
                    if (cc.TreatAs == null && attachedData.TypeLibGuid.IsEmptyGuid == false)
                    {
                        if (Classes.ContainsKey(attachedData.TypeLibGuid) == true)
                        {
                            cc.TreatAs = Classes[attachedData.TypeLibGuid];
                        }
                        else
                        {
                            cc.TreatAs = new ComClass(base.GetPackage());
                            cc.TreatAs.Id = attachedData.TypeLibGuid;
                            cc.TreatAs.IsExternalToAppVPackage = true;
                        }
                    }

                    // AppIds are looked up by the token exactly as given, with no lowercasing,
                    // unlike the ProgId table.
                    if (cc.AppId == null && attachedData.Token != null)
                    {
                        if (internals.appIds.ContainsKey(attachedData.Token) == true)
                        {
                            cc.AppId = internals.appIds[attachedData.Token];
                        }
                        else
                        {
                            cc.AppId = new AppId(base.GetPackage());
                            // A token such as "{a-b}" is braced and hyphenated, so it is parsed as
                            // a ComGuid into Id; a token like "MyServer" becomes the Name instead.
                            // The placeholder is not added to appIds.
                            if (attachedData.Token.StartsWith("{") && attachedData.Token.EndsWith("}") && attachedData.Token.Contains("-"))
                                cc.AppId.Id = new ComGuid(attachedData.Token);
                            else
                                cc.AppId.Name = attachedData.Token;
                            cc.AppId.IsExternalToAppVPackage = true;
                        }
                    }
                }
            }

            // Shell extensions, ActiveX controls and browser plugins are linked to COM classes
            // only for packages of format 5.2 or later.
            if (base.GetPackage().Properties.FormatVersion >= AppVPackageFormatVersion.v5_Dash_2)
            {
                ShellExtensionsSubsystem shextSubsystem = this.ShellExtensionsSubsystem[groupname];
                if (shextSubsystem != null)
                {
                    foreach (ShellExtension shext in shextSubsystem.ShellExtensions)
                    {
                        if (shext.GetAttachedData() != null)
                        {
                            // Direct cast; the holder is cleared first so each shell extension is
                            // processed at most once.
                            ClassIdHolder attachedData = (ClassIdHolder)shext.GetAttachedData();
                            shext.SetAttachedData(null);

                            // The same ClassId is looked up in both tables independently, so an
                            // extension may get a 32-bit class, a 64-bit class, both or neither;
                            // no placeholder is created when a table lacks the id.
                            if (attachedData.ClassId.IsEmptyGuid == false)
                            {
                                // Hook up to both 32 and 64
                                if (comSub.Classes32.ContainsKey(attachedData.ClassId) == true)
                                    shext.ImplementingClass32 = comSub.Classes32[attachedData.ClassId];

                                if (comSub.Classes64.ContainsKey(attachedData.ClassId) == true)
                                    shext.ImplementingClass64 = comSub.Classes64[attachedData.ClassId];
                            }
                        }
                    }
                }

                ActiveXControlsSubsystem axSubsystem = ActiveXSubsystem.Internal;
                if (axSubsystem != null)
                {
                    foreach (ActiveXControlExtension ax in axSubsystem.ActiveXControls)
                    {
                        if (ax.GetAttachedData() != null)
                        {
                            // FirstId is only ever looked up in Classes32 and SecondId only in
                            // Classes64; an empty or unknown id leaves that link unset.
                            ComGuidPair2 attachedData = (ComGuidPair2)ax.GetAttachedData();
                            ax.SetAttachedData(null);

                            if (attachedData.FirstId.IsEmptyGuid == false)
                            {
                                if (comSub.Classes32.ContainsKey(attachedData.FirstId) == true)
                                    ax.ImplementingClass32 = comSub.Classes32[attachedData.FirstId];
                            }

                            if (attachedData.SecondId.IsEmptyGuid == false)
                            {
                                if (comSub.Classes64.ContainsKey(attachedData.SecondId) == true)
                                    ax.ImplementingClass64 = comSub.Classes64[attachedData.SecondId];
                            }
                        }
                    }
                }

                // Browser plugins follow the same two-id pattern as ActiveX controls, again taken
                // from the Internal member.
                BrowserPluginsSubsystem bpSubsystem = BrowserPluginSubsystem.Internal;
                if (bpSubsystem != null)
                {
                    foreach (BrowserPluginExtension bp in bpSubsystem.BrowserPlugins)
                    {
                        if (bp.GetAttachedData() != null)
                        {
                            ComGuidPair2 attachedData = (ComGuidPair2)bp.GetAttachedData();
                            bp.SetAttachedData(null);

                            if (attachedData.FirstId.IsEmptyGuid == false)
                            {
                                if (comSub.Classes32.ContainsKey(attachedData.FirstId) == true)
                                    bp.ImplementingClass32 = comSub.Classes32[attachedData.FirstId];
                            }

                            if (attachedData.SecondId.IsEmptyGuid == false)
                            {
                                if (comSub.Classes64.ContainsKey(attachedData.SecondId) == true)
                                    bp.ImplementingClass64 = comSub.Classes64[attachedData.SecondId];
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Fills ApplicationRegistration.ProgId from the name held in its StringHolder, reusing a
        /// table entry or adding an external placeholder; the last two parameters are not read.
        /// </summary>
        internal void ResolveApplicationRegistrationProgId(ApplicationCapabilitiesExtension apcapext, ClassRegistrationSubsystem internals, 
            SoftwareClientsSubsystem softwareclientsystem, ApplicationCapabilitiesSubsystem apcapsub)
        {
            if (apcapext.ApplicationRegistration == null)
                return;

            if (apcapext.ApplicationRegistration.GetAttachedData() == null)
                return;

            // When a ProgId is already set, the attached data is left in place and nothing
            // changes.
            if (apcapext.ApplicationRegistration.ProgId == null)
            {
                // Direct cast, so attached data other than a StringHolder throws
                // InvalidCastException.
                StringHolder attachedData = (StringHolder)apcapext.ApplicationRegistration.GetAttachedData();
                apcapext.ApplicationRegistration.SetAttachedData(null);

                if (attachedData.Value != null)
                {
                    if (internals.programmaticIdentifiers.ContainsKey(attachedData.Value.ToLowerInvariant()))
                    {
                        apcapext.ApplicationRegistration.ProgId = internals.programmaticIdentifiers[attachedData.Value.ToLowerInvariant()];
                    }
                    else
                    {
                        apcapext.ApplicationRegistration.ProgId = new ProgrammaticIdentifier(base.GetPackage());
                        apcapext.ApplicationRegistration.ProgId.Name = attachedData.Value;
                        apcapext.ApplicationRegistration.ProgId.IsExternalToAppVPackage = true;
                        // Adding the placeholder to the shared table lets later file, MIME or URL
                        // mappings with the same name resolve to this same object.
                        internals.programmaticIdentifiers.Add(attachedData.Value.ToLowerInvariant(), apcapext.ApplicationRegistration.ProgId);
                    }
                }
            }
        }

        /// <summary>
        /// Links a capability configuration to its email client and resolves the ProgId of each
        /// file, MIME and URL mapping, all through the shared lowercase ProgId table.
        /// </summary>
        internal void ResolveConfigurationProgIds(ApplicationCapabilitiesConfiguration config, ClassRegistrationSubsystem internals, 
            SoftwareClientsSubsystem swClientSub, ApplicationCapabilitiesSubsystem acSubsystem)
        {
            // Build out aggregated application registrATION INFORMATION
            if (String.IsNullOrEmpty(config.GetPackage()) == false && swClientSub.EmailClients.Count > 0)
            {
                // The first email client whose CanonicalName equals the configuration's
                // GetPackage() value wins; string.Equals here is ordinal and case-sensitive, so
                // "Mail" does not match "mail", and no match leaves EmailClientRegistration
                // unchanged.
                foreach (EmailRegistrationExtension extension in swClientSub.EmailClients)
                {
                    if (extension.CanonicalName.Equals(config.GetPackage()))
                    {
                        config.EmailClientRegistration = extension;
                        break;
                    }
                }
            }

            // Each mapping that still holds attached data has it detached, then its ProgId is
            // taken from the table or created as an external entry and added there.
            if (config.FileAssociations != null && config.FileAssociations.Count > 0)
            {
                foreach (FileAssociationMapping mapping in config.FileAssociations)
                {
                    if (mapping.GetAttachedData() != null)
                    {
                        // The "as" cast yields null for attached data that is not a StringHolder,
                        // and attachedData.Value is then dereferenced.
                        StringHolder attachedData = mapping.GetAttachedData() as StringHolder;
                        mapping.SetAttachedData(null);

                        if (attachedData.Value != null)
                        {
                            if (internals.programmaticIdentifiers.ContainsKey(attachedData.Value.ToLowerInvariant()))
                            {
                                mapping.ProgId = internals.programmaticIdentifiers[attachedData.Value.ToLowerInvariant()];
                            }
                            else
                            {
                                mapping.ProgId = new ProgrammaticIdentifier(base.GetPackage());
                                mapping.ProgId.Name = attachedData.Value;
                                mapping.ProgId.IsExternalToAppVPackage = true;
                                internals.programmaticIdentifiers.Add(attachedData.Value.ToLowerInvariant(), mapping.ProgId);
                            }
                        }
                    }
                }
            }

            // MIME mappings follow the same detach, look up or create, then register steps as file
            // associations.
            if (config.MimeAssociations != null && config.MimeAssociations.Count > 0)
            {
                foreach (MimeAssociationMapping mapping in config.MimeAssociations)
                {
                    if (mapping.GetAttachedData() != null)
                    {
                        StringHolder attachedData = mapping.GetAttachedData() as StringHolder;
                        mapping.SetAttachedData(null);

                        if (attachedData.Value != null)
                        {
                            if (internals.programmaticIdentifiers.ContainsKey(attachedData.Value.ToLowerInvariant()))
                            {
                                mapping.ProgId = internals.programmaticIdentifiers[attachedData.Value.ToLowerInvariant()];
                            }
                            else
                            {
                                mapping.ProgId = new ProgrammaticIdentifier(base.GetPackage());
                                mapping.ProgId.Name = attachedData.Value;
                                mapping.ProgId.IsExternalToAppVPackage = true;
                                internals.programmaticIdentifiers.Add(attachedData.Value.ToLowerInvariant(), mapping.ProgId);
                            }
                        }
                    }
                }
            }

            // URL mappings use the same steps again, so a name shared across file, MIME and URL
            // mappings resolves to one ProgId object.
            if (config.UrlAssociations != null && config.UrlAssociations.Count > 0)
            {
                foreach (UrlAssociationMapping mapping in config.UrlAssociations)
                {
                    if (mapping.GetAttachedData() != null)
                    {
                        StringHolder attachedData = mapping.GetAttachedData() as StringHolder;
                        mapping.SetAttachedData(null);

                        if (attachedData.Value != null)
                        {
                            if (internals.programmaticIdentifiers.ContainsKey(attachedData.Value.ToLowerInvariant()))
                            {
                                mapping.ProgId = internals.programmaticIdentifiers[attachedData.Value.ToLowerInvariant()];
                            }
                            else
                            {
                                mapping.ProgId = new ProgrammaticIdentifier(base.GetPackage());
                                mapping.ProgId.Name = attachedData.Value;
                                mapping.ProgId.IsExternalToAppVPackage = true;
                                internals.programmaticIdentifiers.Add(attachedData.Value.ToLowerInvariant(), mapping.ProgId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a file extension's ProgId and OpenWith list from its FileExtensionData,
        /// creating external ProgIds for unknown names and recording every ProgId used in the
        /// file-type subsystem.
        /// </summary>
        internal void ResolveFileExtensionProgIds(FileExtension fileExtension, ClassRegistrationSubsystem internals, FileTypeAssociationsSubsystem ftaSub)
        {
            // Without attached data there is nothing to resolve, so already-processed extensions
            // return here on a second call.
            if (((AppVPackageObjectBase)fileExtension).GetAttachedData() == null)
                return;

            // When ProgId is already set, the attached data stays and the OpenWith names are not
            // processed either.
            if (fileExtension.ProgId == null)
            {
                // Direct cast, so only FileExtensionData is accepted as attached data here.
                FileExtensionData attachedData = (FileExtensionData)((AppVPackageObjectBase)fileExtension).GetAttachedData();
                fileExtension.SetAttachedData(null);

                // An empty or null ProgIdName leaves ProgId unset while the OpenWith list below is
                // still processed.
                if (String.IsNullOrEmpty(attachedData.ProgIdName) == false)
                {
                    if (internals.programmaticIdentifiers.ContainsKey(attachedData.ProgIdName.ToLowerInvariant()))
                    {
                        fileExtension.ProgId = internals.programmaticIdentifiers[attachedData.ProgIdName.ToLowerInvariant()];
                    }
                    else
                    {
                        fileExtension.ProgId = new ProgrammaticIdentifier(base.GetPackage());
                        fileExtension.ProgId.Name = attachedData.ProgIdName;
                        fileExtension.ProgId.IsExternalToAppVPackage = true;
                        internals.programmaticIdentifiers.Add(attachedData.ProgIdName.ToLowerInvariant(), fileExtension.ProgId);
                    }

                    // Track all of the progids that are used by the FileExtensions
                    if (ftaSub.ProgIds.Contains(fileExtension.ProgId) == false)
                    {
                        // Membership is tested against ProgIds, not against
                        // ProgIdsUsedByFileExtensions itself, so only ProgIds absent from the
                        // former are recorded.
                        ftaSub.ProgIdsUsedByFileExtensions.Add(fileExtension.ProgId);
                    }
                }

                if (attachedData.OpenWithProgIds != null)
                {
                    // The capacity of two is only an initial size; the list grows as needed and
                    // replaces any earlier list. A null OpenWithProgIds leaves the existing list
                    // untouched, while an empty one yields an empty list.
                    fileExtension.OpenWithProgIdList = new List<ProgrammaticIdentifier>(2);

                    // Each entry must be non-null because it is lowercased for the table lookup.
                    foreach (String progid in attachedData.OpenWithProgIds)
                    {
                        ProgrammaticIdentifier pid = null;
                        if (internals.programmaticIdentifiers.ContainsKey(progid.ToLowerInvariant()))
                        {
                            pid = internals.programmaticIdentifiers[progid.ToLowerInvariant()];
                        }
                        else
                        {
                            pid = new ProgrammaticIdentifier(base.GetPackage());
                            pid.Name = progid;
                            pid.IsExternalToAppVPackage = true;
                            internals.programmaticIdentifiers.Add(progid.ToLowerInvariant(), pid);
                        }

                        // Track all of the progids that are used by the FileExtensions
                        if (ftaSub.ProgIds.Contains(pid) == false)
                        {
                            ftaSub.ProgIdsUsedByFileExtensions.Add(pid);
                        }

                        // Entries are appended in input order, and a name repeated in the input
                        // appears twice, both times as the same object.
                        fileExtension.OpenWithProgIdList.Add(pid);
                    }
                }
            }
        }
    }
}

namespace Helpers
{
    /// <summary>
    /// Carries a file extension's unresolved ProgId name and OpenWith names from loading until
    /// ResolveFileExtensionProgIds detaches and resolves them.
    /// </summary>
    internal sealed class FileExtensionData
    {
        /// <summary>
        /// Null or empty means the extension gets no ProgId during resolution.
        /// </summary>
        public String ProgIdName;
        /// <summary>
        /// Null means no OpenWith list is built; each non-null entry must itself be non-null.
        /// </summary>
        public List<String> OpenWithProgIds;
    }
}
