/*
 * When the source is x64, moves registry entries that lie outside Wow6432Node onto 64-bit
 * components. SetDefaultRegistryComponents moves each such entry that is still on the default
 * component to a component chosen by its hive. It creates that component when no record has the
 * identifier derived from the hive's name, giving it registry-key-path and 64-bit attributes.
 * SetX64Component only adds the 64-bit attribute to a component that already exists. Both return
 * without change when DB.IsSourceX64 is false.
 */
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using System.Collections.Generic;
using System.Linq;
namespace BusinessLayer.Tables.Registry.ComponentRules
{
    class X64ComponentRegistryHelper
    {
        public static void SetDefaultRegistryComponents()
        {
            if (!DB.IsSourceX64)
            {
                return;
            }

            // Only entries that are still on the default component and not under Wow6432Node are
            // moved; every other entry keeps its component.
            foreach (var reg in DB.Registry.Values.Where(reg => !reg.IsUnderWow6432Node && reg.Component_.Equals(RegistryBase.DefaultComponentId)))
            {
                var componentVirtualKey = GetRegistryComponentVirtualKey(reg);
                var component = RegistryBase.GetIdentifier(componentVirtualKey); // we want a clean identifier based on the virtual key, even if we obtain a different one with the AddRecord (that can shorten the generated identifier)

                // AddRecord's returned identifier may differ from the clean one computed above,
                // and the returned one is what the entry gets assigned.
                if (!DB.Component.ContainsKey(component))
                {
                    // The current entry's Registry identifier is passed to AddRecord, so the first
                    // entry of a hive is tied to the new component.
                    var newComponent = DB.Component.AddRecord(componentVirtualKey, MSILayer.ColumnDataTypes.Identifier.TARGETDIR, reg.Registry);
                    ComponentRecord componentAdded = DB.Component[newComponent];
                    componentAdded.Attributes |= VALVINEX.Common.MsiDllWrapper.ComponentAttributes.RegistryKeyPath;
                    componentAdded.Attributes |= VALVINEX.Common.MsiDllWrapper.ComponentAttributes.Is64Bit;
                    component = newComponent;
                }

                reg.Component_ = component;
            }
        }

        /// <summary>
        /// Marks the component a rule chose as 64-bit when the source is x64 and any of its
        /// entries lies outside Wow6432Node.
        /// </summary>
        public static void SetX64Component(MSILayer.ColumnDataTypes.Identifier component, IEnumerable<RegistryRecord> records)
        {
            if (DB.IsSourceX64 && component != null && DB.Component.ContainsKey(component) && records != null && records.Any(reg => !reg.IsUnderWow6432Node))
            {
                DB.Component[component].Attributes |= VALVINEX.Common.MsiDllWrapper.ComponentAttributes.Is64Bit;
            }
        }

        /// <summary>
        /// HKCR gives Classes_x64 and HKCU gives the name from the current profile. Any other root,
        /// HKLM included, falls back to LocalMachine_x64.
        /// </summary>
        private static string GetRegistryComponentVirtualKey(RegistryRecord reg)
        {
            var newComponentVirtualKey = "LocalMachine_x64";
            switch (reg.Root)
            {
                case VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKCR:
                    newComponentVirtualKey = "Classes_x64";
                    break;
                case VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKCU:
                    newComponentVirtualKey = ProfileConfiguration.CurrentProfile.UserPartX64ComponentName;
                    break;
            }
            return newComponentVirtualKey;
        }
    }
}
