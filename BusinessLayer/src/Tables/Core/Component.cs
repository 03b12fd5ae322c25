/*
 * Maintains the MSI Component table in memory. It loads existing rows from a parsed package,
 * creates new components and links them to the Registry, RemoveFile, Feature and FeatureComponent
 * tables through the shared DB object, and deletes, removes or re-points components when the items
 * they reference go away. Most creation paths end in the five-argument AddRecord, which remembers
 * the new row in _addedRecord; CreateDummyKeyPath and GetCurentUserComponent then adjust that row,
 * so no other component may be added between creating and adjusting it. Per-user components get an
 * HKCU registry value as key path, created before the component and linked back to it afterwards.
 */
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Linq;
using Guid = MSILayer.ColumnDataTypes.Guid;

namespace BusinessLayer.Tables.Core
{
    internal class Component : IdentifierTable<ComponentRecord>, IParseMsiStrategy
    {
        #region Properties

        /// <summary>
        /// Last record created by AddRecord or AddCreateDir, overwritten on each creation and read
        /// back through AddedRecord to adjust the row just made.
        /// </summary>
        private ComponentRecord _addedRecord;

        public ComponentRecord AddedRecord
        {
            get { return _addedRecord; }
        }

        public override string TableName
        {
            get { return "Component"; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Derives attributes from the directory and, for a per-user directory, replaces keyPath
        /// with a new HKCU registry value; returns the id actually stored, which may differ from
        /// key.
        /// </summary>
        public Identifier AddRecord(string key, Identifier directoryId, Identifier keyPath)
        {
            var isCheckRestrictions = true;

            // Trimm the key to less than 72 characters...
            if (key.Length > 72)
            {
                // Keys over 72 characters are cut to their first 70, e.g. a 90-character key
                // becomes 70 characters, while one of exactly 72 is kept as is.
                key = key.Substring(0, 70);
            }

            // check MSI template conflict
            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Logger.Log(LogLevel.Debug, "{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                // A key already present in the MSI template gets "1" appended, e.g. "Foo" becomes
                // "Foo1", and the restriction flag passed on becomes false.
                key = key + "1";
                isCheckRestrictions = false;
            }
            // If the directory is "per user", add a temporary update to the registry to get the necessary GUID, and then add the "_CU" key
            if (DB.Directory.IsPerUser(directoryId))
            {
                // The registry record id replaces the incoming keyPath, so the component's key
                // path becomes this HKCU value; its value name is the key before the "_CU" suffix
                // is appended.
                keyPath = DB.Registry.AddRecord(
                    RegistryRoots.HKEY_CURRENT_USER,
                    "Software\\[Manufacturer]\\[ProductName]\\CurrentUserFiles",
                    key,
                    "1",
                    keyPath);
                key += "_CU";
            }
            var attributes = DB.Directory.GetComponentAttribute(directoryId);
            var component = AddRecord(key, directoryId, keyPath, attributes, isCheckRestrictions);
            if (DB.Directory.IsPerUser(directoryId))
            {
                // Only now is the component id known, so the registry value is linked back to it
                // here; unless the profile excludes it, the directory is also added to RemoveFile
                // for this component.
                DB.Registry[keyPath].Component_ = component;
                if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                    DB.RemoveFile.AddRecord(DB.Directory[directoryId].DirRealName, component, directoryId);
            }
            return component;
        }

        /// <summary>
        /// The trim and template check are repeated on the possibly suffixed key, and NewUniqueKey
        /// turns it into the stored id, so callers must use the returned identifier rather than
        /// key.
        /// </summary>
        public Identifier AddRecord(string key, Identifier directoryId, Identifier keyPath, ComponentAttributes attributes, bool isCheckRestrictions)
        {
            // Trimm the key to less than 72 characters...
            if (key.Length > 72)
            {
                key = key.Substring(0, 70);
            }

            // check MSI template conflict
            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Logger.Log(LogLevel.Debug, "{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key = key + "1";
            }

            _addedRecord = new ComponentRecord(NewUniqueKey(key), new Guid(), directoryId, attributes, new Condition(string.Empty), keyPath);
            // The record is stored under its own Component id and kept in _addedRecord so the
            // caller can edit it next.
            this[_addedRecord.Component] = _addedRecord;
            return _addedRecord.Component;
        }

        public Identifier AddRecord(string key, Identifier directoryId, Identifier keyPath, ComponentAttributes attributes)
        {
            return AddRecord(key, directoryId, keyPath, attributes, true);
        }

        /// <summary>
        /// The component is created first with a null key path because the registry record needs
        /// the component id as its owner; the registry value regRoot\regKey named fromName then
        /// becomes the key path.
        /// </summary>
        public Identifier CreateDummyKeyPath(string prefix, string fromName, RegistryRoots regRoot, string regKey)
        {
            // this means we have to create a dummy key path.
            var componentId = AddRecord(prefix + fromName, new Identifier("TARGETDIR", false), null);
            var registryTable = DB.Registry;
            var regKeyId = registryTable.AddRecord(
                regRoot,
                regKey,
                fromName,
                "1",
                componentId);
            // _addedRecord still holds the component created above, since Registry.AddRecord adds
            // to another table; the attribute is assigned, not combined, so flags derived from
            // TARGETDIR are replaced.
            _addedRecord.KeyPath = regKeyId;
            _addedRecord.Attributes = ComponentAttributes.Registry_KeyPath;
            return componentId;
        }

        public Identifier AddCreateDir(string key, Identifier directoryId, Identifier keyPath, bool perUser)
        {
            // Trimm the key to less than 62 characters...
            if (key.Length > 62)
            {
                key = key.Substring(0, 60);
            }

            // check MSI template conflict
            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Logger.Log(LogLevel.Debug, "{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key = key + "1";
            }

            // Whatever key was passed, one shared component per scope is used, named
            // Folder_CreatePerUser or Folder_CreatePerMachine.
            if (perUser)
                key = "Folder_CreatePerUser";
            else
                key = "Folder_CreatePerMachine";
            // The component and its HKCU or HKLM registry value are created only on the first call
            // for a scope; later calls return the existing id and ignore keyPath.
            if (!Keys.Contains(new Identifier(key, false)))
            {
                keyPath = DB.Registry.AddRecord(
                    perUser ? RegistryRoots.HKEY_CURRENT_USER : RegistryRoots.HKEY_LOCAL_MACHINE,
                    "Software\\[Manufacturer]\\[ProductName]\\CreateDirectory",
                    key,
                    "1",
                    keyPath);
                // Built directly instead of through AddRecord, so no per-user handling or
                // directory-derived attributes apply; it sits in TARGETDIR with the registry value
                // as key path.
                _addedRecord = new ComponentRecord(NewUniqueKey(key), new Guid(), Identifier.TARGETDIR, ComponentAttributes.Registry_KeyPath, new Condition(string.Empty), keyPath);
                this[_addedRecord.Component] = _addedRecord;
                DB.Registry[keyPath].Component_ = _addedRecord.Component;
                return _addedRecord.Component;
            }
            else
            {
                return new Identifier(key, false);
            }
        }

        /// <summary>
        /// Creates the profile's current-user component on first use, with an HKCU value as key
        /// path, and links it to the profile's user feature.
        /// </summary>
        public Identifier GetCurentUserComponent(bool forX64Resource)
        {
            string name = forX64Resource ? ProfileConfiguration.CurrentProfile.UserPartX64ComponentName : ProfileConfiguration.CurrentProfile.UserPartComponentName;
            Identifier componentId = new Identifier(name, false);
            if (!ContainsKey(componentId))
            {
                var regKey = DB.Registry.AddRecord(RegistryRoots.HKEY_CURRENT_USER, "Software\\[Manufacturer]\\[ProductName]\\CurrentUserFiles", name, "1", Identifier.NULL);
                componentId = AddRecord(name, Identifier.TARGETDIR, regKey, ComponentAttributes.Registry_KeyPath);
                DB.Registry[regKey].Component_ = componentId;
                // AddedRecord is the record created two lines above, so the 64-bit flag lands on
                // this component.
                if (forX64Resource) AddedRecord.Attributes |= ComponentAttributes.Is64BitComponent;
                // Reuses the user feature when the Feature table already has it, otherwise adds
                // it, so the x86 and x64 components share one feature.
                var featureKey = DB.Feature.ContainsKey(new Identifier(ProfileConfiguration.CurrentProfile.UserPartFeatureName, false)) ?
                    DB.Feature[ProfileConfiguration.CurrentProfile.UserPartFeatureName].Feature :
                    DB.Feature.AddRecord(ProfileConfiguration.CurrentProfile.UserPartFeatureName);
                DB.FeatureComponent.AddRecord(featureKey, componentId);
            }

            return componentId;
        }

        public void Parse(MsiParsed msi)
        {
            var componentTable = msi.Msi.GetTable("component");
            if (componentTable != null)
            {
                foreach (var row in componentTable.Rows)
                {
                    // Columns are read by position: Component, ComponentId, Directory_,
                    // Attributes, Condition, KeyPath.
                    var tComponent = row[0] as string;
                    var tComponentId = row[1] as string;
                    var tDirectory_ = row[2] as string;
                    // The Attributes cell must hold a boxed short, because unboxing to short
                    // throws for any other type or null.
                    var tAttributes = (short)row[3];
                    var tCondition = row[4] as string;
                    var tKeyPath = row[5] as string;
                    var component = new Identifier(tComponent);
                    // A null or empty ComponentId gives a null GUID; NoAction marks the row as
                    // already in the package, and the TrySet methods switch it to MakeChanges when
                    // edited.
                    var compRow = new ComponentRecord(component,
                                        string.IsNullOrEmpty(tComponentId) ? null : new Guid(tComponentId),
                                        new Identifier(tDirectory_),
                                        (ComponentAttributes)tAttributes,
                                        new Condition(tCondition),
                                        new Identifier(tKeyPath))
                    { PersistAction = RecordAction.NoAction };
                    this.Add(component, compRow);
                }
            }
        }

        /// <summary>
        /// Removes the component and its references from the MSI
        /// </summary>
        public bool TryDeleteComponent(Identifier componentId)
        {
            // A null id or one whose text is empty throws ArgumentNullException; an id not in the
            // table throws ArgumentException.
            if (componentId == null || string.IsNullOrEmpty(componentId.ToString()))
                throw new ArgumentNullException("componentId");
            else if (!this.Any() || !this.ContainsKey(componentId))
                throw new ArgumentException("DB.Component must contain component with id '" + componentId + "'", "componentId");
            var component = DB.Component[componentId];
            // The component is marked Delete only if every reference other than FeatureComponent
            // rows is itself marked Delete, e.g. one live Registry row makes the result false and
            // nothing changes; with no references it is deleted.
            var deleteComponent = DB.GetReferencesToComponent(componentId).Any(item => !(item is FeatureComponentRecord) && item.PersistAction != RecordAction.Delete) == false;
            if (deleteComponent)
            {
                component.PersistAction = RecordAction.Delete;
                DB.FeatureComponent.DeleteAllComponent(componentId);
            }
            return deleteComponent;
        }

        // Removes the component and any references from the MSI
        public bool TryRemoveComponent(Identifier componentId)
        {
            if (componentId == null || string.IsNullOrEmpty(componentId.ToString()))
                throw new ArgumentNullException("componentId");
            else if (!this.Any() || !this.ContainsKey(componentId))
                throw new ArgumentException("DB.Component must contain component with id '" + componentId + "'", "componentId");
            var component = DB.Component[componentId];
            // Unlike TryDeleteComponent, the row is dropped from the table outright; every
            // reference must be a FeatureComponent row or a Registry row flagged ToRemove, and
            // with no references at all the component is removed.
            var removeComponent = DB.GetReferencesToComponent(componentId).All(item => (item is FeatureComponentRecord) || (item is RegistryRecord && (item as RegistryRecord).ToRemove));
            if (removeComponent)
            {
                Remove(componentId);
                DB.FeatureComponent.RemoveAllComponent(componentId);
            }
            return removeComponent;
        }

        // Changes a component's KeyPath to another file or registry key
        public bool ReplaceKeyPath(Identifier componentId)
        {
            if (componentId == null || string.IsNullOrEmpty(componentId.ToString()))
                throw new ArgumentNullException("componentId");
            else if (!this.Any() || !this.ContainsKey(componentId))
                throw new ArgumentException("DB.Component must contains component with id '" + componentId + "'", "componentId");
            var component = this[componentId];
            if (component.IsRegistryKeyPath)
            {
                var registry = DB.Registry[component.KeyPath];
                if (registry.PersistAction == RecordAction.Delete)
                {
                    if (TrySetRegistryKeyPath(component))
                        return true;
                    else if (TrySetFileKeyPath(component))
                    {
                        // XOR toggles Registry_KeyPath, so the set flag becomes clear and the key
                        // path is read as a File id.
                        component.Attributes ^= ComponentAttributes.Registry_KeyPath;
                        return true;
                    }
                }
            }
            else
            {
                if (DB.File[component.KeyPath].PersistAction == RecordAction.Delete)
                {
                    if (TrySetFileKeyPath(component))
                        return true;
                    else if (TrySetRegistryKeyPath(component))
                    {
                        // The flag is set so the new key path is read as a Registry id.
                        component.Attributes |= ComponentAttributes.Registry_KeyPath;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first non-deleted File row owned by the component, in table order, is
        /// considered; if it already is the key path the result is false. A NoAction record becomes
        /// MakeChanges so the edit is persisted, while other states are kept.
        /// </summary>
        private static bool TrySetFileKeyPath(ComponentRecord component)
        {
            if (DB.File.Any())
            {
                var file = DB.File.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete && item.Component_ == component.Component);
                if (file != null && file.File != component.KeyPath)
                {
                    component.KeyPath = file.File;
                    if (component.PersistAction == RecordAction.NoAction)
                        component.PersistAction = RecordAction.MakeChanges;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like TrySetFileKeyPath, but also skips registry rows flagged ToRemove.
        /// </summary>
        private bool TrySetRegistryKeyPath(ComponentRecord component)
        {
            if (DB.Registry.Any())
            {
                var regkey = DB.Registry.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete && !item.ToRemove && item.Component_ == component.Component);
                if (regkey != null && regkey.Registry != component.KeyPath)
                {
                    component.KeyPath = regkey.Registry;
                    if (component.PersistAction == RecordAction.NoAction)
                        component.PersistAction = RecordAction.MakeChanges;
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
