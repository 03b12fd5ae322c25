/*
 * Adds a RemoveRegistry row for a registry key and value name, and makes sure an HKLM Registry row
 * and a component exist for it. The row key comes from the last segment of the registry path. A
 * Registry row is added only when no HKLM row has the same key and value, ignoring case. A
 * component is created only when none exists under the "RemoveRegistry" identifier.
 */
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using MSILayer.ColumnDataTypes;
using System.Linq;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry.RemoveRegistry
{
    internal abstract class RemoveRegistryBase : IdentifierTable<RemoveRegistryRecord>
    {
        /// <summary>
        /// Prefix for the generated row key. For "Software\Vendor\App" the key becomes
        /// "registry_App".
        /// </summary>
        public static string DefaultRegistry = "registry_";

        public override string TableName => "RemoveRegistry";

        /// <summary>
        /// Adds a RemoveRegistry record for the given key and name, creating the registry entry and the component for it when they do not exist yet.
        /// </summary>
        public Identifier AddRecord(RegistryRoots root, string regKey, string name)
        {
            // Takes the text after the last backslash. A path with no backslash gives LastIndexOf
            // -1, so the whole path is used.
            var removeRegistryKey = DefaultRegistry + regKey.Substring(regKey.LastIndexOf(@"\", System.StringComparison.CurrentCulture) + 1);
            // The derived key is cut to at most 70 characters before it is made unique.
            if (removeRegistryKey.Length > 70)
                removeRegistryKey = removeRegistryKey.Substring(0, 70);

            var removeRegistryRecordKey = NewUniqueKey(removeRegistryKey);


            var componentId = new Identifier("RemoveRegistry", false);
            Identifier registryId = null;

            // Looks for an HKLM Registry row whose key equals regKey and whose value equals name,
            // ignoring case. registryId stays null when such a row already exists.
            if (!DB.Registry.Values.Any(delegate (RegistryRecord record)
            {
                return record.Root == RegistryRoots.MsidbRegistryRootLocalMachine && record.Key.ToString().ToLower().CompareTo(regKey.ToLower()) == 0 && record.Value.ToString().ToLower().CompareTo(name.ToLower()) == 0;
            }))
            {
                registryId = DB.Registry.AddRecord(RegistryRoots.MsidbRegistryRootLocalMachine, regKey, "RemoveRegistry", name, componentId);
            }

            // The component's key path is set to registryId, which is null when the Registry row
            // already existed.
            if (!DB.Component.ContainsKey(componentId))
            {
                //Create new component.
                componentId = DB.Component.AddRecord("RemoveRegistry", Identifier.TARGETDIR, registryId);
                // AddedRecord refers to the component just created. Its key path is therefore read
                // as a registry entry.
                DB.Component.AddedRecord.Attributes = ComponentAttributes.RegistryKeyPath;
            }

            //Finally add a record to the RemoveRegistry table.
            this[removeRegistryRecordKey] = new RemoveRegistryRecord(removeRegistryRecordKey, root, new RegPath(regKey), new Formatted(name), componentId);

            // Callers get the unique RemoveRegistry row key, not the component or registry
            // identifier.
            return removeRegistryRecordKey;
        }
    }
}
