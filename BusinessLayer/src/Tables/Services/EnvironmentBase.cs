/*
 * Turns registry values under the system environment key into Environment table rows for the
 * AppDeploy parse strategy. Fill picks out the matching registry records. When the AddRegistry
 * option is applied, it hands each one to AddRecord, which creates a key-path registry value, a
 * component and the Environment row. Fill then flags the source value with ToRemove.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Registry.ParseStrategies;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System.Diagnostics;
using System.Linq;

namespace BusinessLayer.Tables.Services
{
    internal class EnvironmentBase : IdentifierTable<EnvironmentRecord>, IFillable
    {
        public override string TableName => "Environment";

        private System.Collections.Generic.IEnumerable<RegistryRecord> _records;

        /// <summary>
        /// The error flag is set on Obsolete, so any code that calls Fill fails to compile.
        /// </summary>
        [System.Obsolete("Used only for \"AppDeploy\" parse strategy", true)]
        public void Fill()
        {
            var sw = new Stopwatch();
            Logger.Log(LogLevel.Performance, Common.Constants.PerfomanceTag.GetStartTag("[FillTable]", $"Table: {TableName}"));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Debug, $@"Processing data for the {TableName} table", string.Empty, null));
            sw.Start();
            // Only for AppDeploy registry parse strategy.
            if (TablesManager.StrategyType.CompareTo("AppDeploy") != 0)
            {
                return;
            }
            // Keys are matched case-insensitively by lower-casing them. ToList takes a snapshot,
            // so AddRecord can add rows to DB.Registry while the loop runs.
            _records = DB.Registry.Values.Where((registryRecord) => registryRecord.Key.ToString().ToLower().StartsWith(@"system\currentcontrolset\control\session manager\environment")).ToList();
            if (!DB.IsOptionApplied(Configurations.TransformUpdate.AddRegistry))
            {
                return;
            }
            foreach (var record in _records)
            {
                AddRecord(record);
                record.ToRemove = true;
            }
            sw.Stop();
            Logger.Log(LogLevel.Performance, Common.Constants.PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, $"Table: {TableName}"));
        }

        private void AddRecord(RegistryRecord record)
        {
            var key = record.Key.ToString();
            // The id seed keeps the last backslash: a key ending in session manager\environment
            // gives \environment. Every selected key contains a backslash, so LastIndexOf is never
            // -1 here.
            var id = NewUniqueKey(key.Substring(key.LastIndexOf('\\')));
            var registryKey = DB.Registry.AddRecord(RegistryRoots.Hklm, @"Software\[Manufacturer]\[ProductName]\Environment", record.RealName, "1", null);
            // The registry value added above becomes this component's key path, and the next line
            // links that value back to the component.
            var component = DB.Component.AddRecord("Environment_" + record.RealName, new Identifier("TARGETDIR", false), registryKey, ComponentAttributes.RegistryKeyPath);
            DB.Registry[registryKey].Component_ = component;
            // Under Windows Installer rules, the *=- name prefix targets the system environment,
            // creates the variable on install and removes it on uninstall. The [~]; value prefix
            // appends to any existing value.
            this[id] = new EnvironmentRecord(id, $"*=-{record.Name}", new Formatted($"[~];{record.Value}"), component);
        }
    }
}
