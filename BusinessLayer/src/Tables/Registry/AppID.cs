/*
 * Builds and maintains the rows of the AppId table, keyed by the upper-cased AppID GUID, from two
 * sources: registry records gathered in DB.Registry and an existing MSI package. Parse loads rows
 * that are already in a package and marks them Preserve. When the profile enables it, Fill first
 * folds new HKCR AppID\{guid} registry values into matching existing rows through UpdateAppIds. It
 * then follows each CLSID's AppID value and builds a new row from the values under that AppID key
 * through AddRecord. Each registry record whose data has been moved into an AppId row is flagged
 * ToRemove in DB.Registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.Helpers;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Rows are stored by Identifier. The string-GUID AddRecord creates a row only once per
    /// identifier, while the overload used by Parse calls Add directly.
    /// </summary>
    internal class AppID : IdentifierTable<AppIDRecord>, IFillable, IParseMsiStrategy
    {
        public override string TableName
        {
            // Name of the MSI table this class fills; it appears in the log and progress messages.
            get { return "AppId"; }
        }

        public void Fill()
        {
            Stopwatch sw = new Stopwatch();

            Logger.Log(LogLevel.Debug, Common.Constants.PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.INFO, "Processing data for the " + TableName + " table"));

            sw.Start();

            // When the profile disables AppId filling, the method returns here, before
            // UpdateAppIds and the CLSID scan, so no registry record is touched.
            if (!ProfileConfiguration.CurrentProfile.IsFillAppId) return;

            // Existing AppId rows are updated from registry values first, before the CLSID scan
            // below creates new rows.
            if (DB.IsOptionApplied(Configurations.TransformUpdate.UpdateRegistry))
            {
                UpdateAppIds();
            }

            // Holds the GUID of the CLSID being processed so the catch block can name it; it stays
            // empty if the failure happens before the first match.
            string guid = string.Empty;
            try
            {
                // Selects only new, not-yet-removed HKCR values named AppID (any case) that sit
                // directly on a CLSID\{...} key with no deeper subkey and have a non-empty value.
                // For example, a value named AppID on CLSID\{clsid} matches, but the same value on
                // CLSID\{clsid}\InprocServer32 does not.
                foreach (RegistryRecord record in DB.Registry.Values.Where(record => record.Root == RegistryRoots.HKCR &&
                                                                                            record.PersistAction == RecordAction.Add &&
                                                                                            record.ToRemove == false &&
                                                                                            record.Key.ToString().ToUpper().StartsWith(@"CLSID\{") &&
                                                                                            !record.Key.ToString().Substring(@"CLSID\".Length).Contains(@"\") &&
                                                                                            record.Key.ToString().Substring(@"CLSID\".Length).EndsWith("}") &&
                                                                                            record.Name.ToString().ToLower().CompareTo("appid") == 0 &&
                                                                                            !string.IsNullOrEmpty(record.Value.ToString())
                                                                      ))
                {
                    // The text after CLSID\ is the class GUID, taken from the original key (not
                    // the upper-cased copy) and kept only for the error message.
                    guid = record.Key.ToString().Substring(@"CLSID\".Length);
                    // The CLSID's AppID value is the AppID GUID to look up. Once AddRecord returns
                    // true, including when the row already existed, this CLSID value is flagged
                    // for removal.
                    if (AddRecord(record.Value.ToString()))
                        DB.Registry[record.Registry].ToRemove = true;
                }
            }
            catch (Exception exc)
            {
                // One failing record ends the rest of the scan; the error is logged, not rethrown.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, string.Format("{0}\n{1}\n{2}\n", exc.Message, guid, exc.StackTrace)));
            }

            sw.Stop();
            Logger.Log(LogLevel.Debug, Common.Constants.PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }

        /// <summary>
        /// Builds one AppId row from the values under HKCR AppID\{appGuid} and flags each value it
        /// consumes ToRemove. Returns true when the row already exists, is created, or is skipped
        /// as an InstallShield InstallDriver entry; returns false only when an exception was caught
        /// and logged.
        /// </summary>
        public bool AddRecord(string appGuid)
        {
            bool Result = false;

            bool _isInstallDriverSvc = false;

            string _name = string.Empty;
            string _value = string.Empty;

            string _RemoteServerName = string.Empty;
            string _LocalService = string.Empty;
            string _ServiceParameters = string.Empty;
            string _DllSurrogate = string.Empty;
            // Column flags of 0 or 1; they stay 0 unless the matching registry value sets them.
            int _ActivateAtStorage = 0;
            int _RunAsInteractiveUser = 0;

            try
            {
                // The identifier is upper-cased, so the same GUID in different case maps to one
                // row. A repeat call for an existing row returns true at once, without rescanning.
                Identifier identifier = new Identifier(appGuid.ToUpper());
                if (ContainsKey(identifier)) return true;

                // The key match ignores case and works by prefix, so values in subkeys of
                // AppID\{appGuid} are visited too. No PersistAction or ToRemove filter applies
                // here.
                foreach (RegistryRecord record in DB.Registry.Values.Where(
                                                                           (@record) => @record.Root == RegistryRoots.HKCR &&
                                                                                        @record.Key.ToString().ToLower().StartsWith(@"appid\" + appGuid.ToLower())
                                                                          ))
                {
                    _name = record.Name.ToString();

                    _value = record.Value.ToString();

                    // Name comparisons in this chain are case-sensitive. A default value of
                    // exactly InstallShield InstallDriver marks the whole AppID to be skipped, and
                    // that registry value is still removed.
                    if (string.IsNullOrEmpty(_name) && _value.CompareTo("InstallShield InstallDriver") == 0)
                    {
                        _isInstallDriverSvc = true;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (_name.CompareTo("RemoteServerName") == 0 &&
                             !string.IsNullOrEmpty(_value)
                            )
                    {
                        _RemoteServerName = _value;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (_name.CompareTo("LocalService") == 0 &&
                             !string.IsNullOrEmpty(_value)
                            )
                    {
                        _LocalService = _value;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (_name.CompareTo("ServiceParameters") == 0 &&
                             !string.IsNullOrEmpty(_value)
                            )
                    {
                        _ServiceParameters = _value;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (_name.CompareTo("DllSurrogate") == 0 &&
                             !string.IsNullOrEmpty(_value)
                            )
                    {
                        _DllSurrogate = _value;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (_name.CompareTo("ActivateAtStorage") == 0 &&
                             !string.IsNullOrEmpty(_value)
                            )
                    {
                        // Any non-empty ActivateAtStorage value is consumed, but only Y sets the
                        // flag. For example, N leaves the flag at 0 and the value still leaves the
                        // registry.
                        if (_value.CompareTo("Y") == 0) _ActivateAtStorage = 1;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (_name.CompareTo("RunAs") == 0 &&
                             !string.IsNullOrEmpty(_value)
                            )
                    {
                        // Likewise, only the exact value Interactive User sets the flag; other
                        // RunAs values, such as an account name, are removed without being stored.
                        if (_value.CompareTo("Interactive User") == 0) _RunAsInteractiveUser = 1;
                        DB.Registry[record.Registry].ToRemove = true;
                        continue;
                    }
                    else if (string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_value))
                    {
                        DB.Registry[record.Registry].ToRemove = true;
                    }
                }

                // An InstallDriver AppID gets no row, yet the method still returns true, so the
                // caller also removes the CLSID's AppID value.
                if (!_isInstallDriverSvc)
                {
                    AppIDRecord appRecord = new AppIDRecord(identifier,
                                                             appGuid.ToUpper(),
                                                             new Formatted(_RemoteServerName),
                                                             _LocalService,
                                                             _ServiceParameters,
                                                             _DllSurrogate,
                                                             _ActivateAtStorage,
                                                             _RunAsInteractiveUser);

                    // Indexer assignment inserts the row; ContainsKey above has already ruled out
                    // an existing entry.
                    this[identifier] = appRecord;
                }

                Result = true;
            }
            catch (Exception exc)
            {
                // On failure Result stays false, so the caller leaves the CLSID AppID value in
                // place. Values flagged before the exception stay flagged.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, string.Format("{0}\n{1}\n{2}\n", exc.Message, appGuid, exc.StackTrace)));
            }

            return Result;
        }

        /// <summary>
        /// Creates a row from explicit column values, as read by Parse, and turns null activation
        /// flags into 0. Unlike the GUID overload, it builds the Identifier from appId as given
        /// while storing the AppId text upper-cased. It returns the new row so the caller can set
        /// its PersistAction.
        /// </summary>
        public AppIDRecord AddRecord(string appId,
                               string remoteServerName,
                               string localService,
                               string serviceParameters,
                               string dllSurrogate,
                               short? activateAtStorage,
                               short? runAsInteractiveUser)
        {
            int _ActivateAtStorage = (activateAtStorage == null) ? 0 : activateAtStorage.Value;
            int _RunAsInteractiveUser = (runAsInteractiveUser == null) ? 0 : runAsInteractiveUser.Value;

            Identifier identifier = new Identifier(appId);

            AppIDRecord appRecord = new AppIDRecord(
                identifier,
                appId.ToUpper(),
                new Formatted(remoteServerName),
                localService,
                serviceParameters,
                dllSurrogate,
                _ActivateAtStorage,
                _RunAsInteractiveUser);

            Add(identifier, appRecord);

            return appRecord;
        }

        /// <summary>
        /// Loads the rows of an existing package's AppId table. The AppId, RemoteServerName,
        /// LocalService and ServiceParameters columns must exist, and a missing one surfaces as
        /// MsiColumnNotFoundException. DllSurrogate, ActivateAtStorage and RunAsInteractiveUser are
        /// read only when the column exists (name matched case-insensitively) and otherwise stay
        /// null.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
        {
            var table = msi.Msi.GetTable("appid");
            if (table == null)
            {
                // A package without an AppId table contributes no rows.
                return;
            }

            foreach (var row in table.Rows)
            {
                string appId, remoteServerName, localService, serviceParameters;
                string dllSurrogate = null;
                short? activateAtStorage = null;
                short? runAsInteractiveUser = null;
                try
                {
                    // The as casts give null when a cell does not hold the expected type.
                    appId = row["AppId"] as string;
                    remoteServerName = row["RemoteServerName"] as string;
                    localService = row["LocalService"] as string;
                    serviceParameters = row["ServiceParameters"] as string;

                    if (table.Columns.Any(item => item.Name.Equals("DllSurrogate", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        dllSurrogate = row["DllSurrogate"] as string;
                    }

                    if (table.Columns.Any(item => item.Name.Equals("ActivateAtStorage", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        activateAtStorage = row["ActivateAtStorage"] as short?;
                    }

                    if (table.Columns.Any(item => item.Name.Equals("RunAsInteractiveUser", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        runAsInteractiveUser = row["RunAsInteractiveUser"] as short?;
                    }
                }
                catch (KeyNotFoundException e)
                {
                    var msg = "Table AppId does not contains all necessary columns.";
                    throw new Exceptions.MsiColumnNotFoundException(msi.Msi.FileName, "AppId", string.Empty, msg, e);
                }

                var record = AddRecord(appId, remoteServerName, localService, serviceParameters, dllSurrogate, activateAtStorage, runAsInteractiveUser);
                // Preserve marks rows that came from the package, as distinct from the Add rows
                // built from registry data.
                record.PersistAction = RecordAction.Preserve;
            }
        }

        #region Update AppIds

        /// <summary>
        /// Takes new HKCR registry records whose key is appid\ followed by text that
        /// RegistryBase.TestGuid accepts. For each, it finds a live (not Delete) AppId row with
        /// that GUID and moves the value into it, flagging the registry record ToRemove when a
        /// column took the value.
        /// </summary>
        private void UpdateAppIds()
        {
            var records = DB.Registry.Values.Where(record =>
                                                    {
                                                        string keyWork = record.Key.ToString().ToLower();
                                                        return (record.PersistAction == RecordAction.Add &&
                                                               record.Root == RegistryRoots.HKCR &&
                                                               (keyWork.StartsWith("appid\\") && RegistryBase.TestGuid.Match(keyWork.Replace("appid\\", string.Empty)).Success));
                                                    });

            foreach (RegistryRecord record in records)
            {
                // Skips the 6 characters of appid\ and takes the 38-character braced GUID (32 hex
                // digits, 4 dashes, 2 braces). Any text after it is dropped here, but the updaters
                // then require an exact key match.
                string keyWork = record.Key.ToString().Substring(6, 38);// 38 = the length of the Guid

                // The match ignores case and skips rows already marked Delete.
                var existingRecord = DB.AppId.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete && item.AppId.Equals(keyWork, StringComparison.InvariantCultureIgnoreCase));
                if (existingRecord != null)
                {
                    if (UpdateAppIdRecord(existingRecord, record))
                        DB.Registry[record.Registry].ToRemove = true;
                }
            }
        }

        /// <summary>
        /// Tries each column updater in turn and stops at the first one that accepts the value;
        /// since a registry record has one name, at most one can match. Returns false when the
        /// value maps to no column, so the record stays in the registry.
        /// </summary>
        private bool UpdateAppIdRecord(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            if (UpdateAppIdRemoteServerName(appIdRecord, registryRecord)) return true;
            if (UpdateAppIdLocalService(appIdRecord, registryRecord)) return true;
            if (UpdateAppIdServiceParameters(appIdRecord, registryRecord)) return true;
            if (UpdateAppIdDllSurrogate(appIdRecord, registryRecord)) return true;
            if (UpdateAppIdActivateAtStorage(appIdRecord, registryRecord)) return true;
            if (UpdateAppIdRunAsInteractiveUser(appIdRecord, registryRecord)) return true;

            return false;
        }

        /// <summary>
        /// Each updater needs the registry key to equal appid\ plus the row's AppId exactly
        /// (ignoring case), so values in subkeys never match; the value name is also compared
        /// ignoring case. The row switches to Modify only when the value differs, but true is
        /// returned either way so the registry value is still removed.
        /// </summary>
        private bool UpdateAppIdRemoteServerName(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            string name = registryRecord.Name.ToString();
            string value = registryRecord.Value.ToString();
            if (registryRecord.Key.ToString().Equals(@"appid\" + appIdRecord.AppId, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.Equals("RemoteServerName", StringComparison.InvariantCultureIgnoreCase)
            )
            {
                if (!value.Equals(appIdRecord.RemoteServerName))
                {
                    appIdRecord.PersistAction = RecordAction.Modify;
                    appIdRecord.RemoteServerName = new Formatted(value);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same pattern for the LocalService column; an equal value leaves PersistAction untouched.
        /// </summary>
        private bool UpdateAppIdLocalService(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            string name = registryRecord.Name.ToString();
            string value = registryRecord.Value.ToString();
            if (registryRecord.Key.ToString().Equals(@"appid\" + appIdRecord.AppId, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.Equals("LocalService", StringComparison.InvariantCultureIgnoreCase)
            )
            {
                if (!value.Equals(appIdRecord.LocalService))
                {
                    appIdRecord.PersistAction = RecordAction.Modify;
                    appIdRecord.LocalService = value;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same pattern for the ServiceParameters column.
        /// </summary>
        private bool UpdateAppIdServiceParameters(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            string name = registryRecord.Name.ToString();
            string value = registryRecord.Value.ToString();
            if (registryRecord.Key.ToString().Equals(@"appid\" + appIdRecord.AppId, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.Equals("ServiceParameters", StringComparison.InvariantCultureIgnoreCase)
            )
            {
                if (!value.Equals(appIdRecord.ServiceParameters))
                {
                    appIdRecord.PersistAction = RecordAction.Modify;
                    appIdRecord.ServiceParameters = value;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same pattern for the DllSurrogate column.
        /// </summary>
        private bool UpdateAppIdDllSurrogate(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            string name = registryRecord.Name.ToString();
            string value = registryRecord.Value.ToString();
            if (registryRecord.Key.ToString().Equals(@"appid\" + appIdRecord.AppId, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.Equals("DllSurrogate", StringComparison.InvariantCultureIgnoreCase)
            )
            {
                if (!value.Equals(appIdRecord.DllSurrogate))
                {
                    appIdRecord.PersistAction = RecordAction.Modify;
                    appIdRecord.DllSurrogate = value;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only a value of Y (any case) is accepted. Any other ActivateAtStorage value returns
        /// false and the registry record is kept, unlike in AddRecord, which drops it. The flag is
        /// only ever set to 1 here, so a registry value cannot clear it.
        /// </summary>
        private bool UpdateAppIdActivateAtStorage(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            string name = registryRecord.Name.ToString();
            string value = registryRecord.Value.ToString();
            if (registryRecord.Key.ToString().Equals(@"appid\" + appIdRecord.AppId, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.Equals("ActivateAtStorage", StringComparison.InvariantCultureIgnoreCase) &&
                value.Equals("Y", StringComparison.InvariantCultureIgnoreCase)
            )
            {

                if (appIdRecord.ActivateAtStorage != 1)
                {
                    appIdRecord.PersistAction = RecordAction.Modify;
                    appIdRecord.ActivateAtStorage = 1;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only Interactive User (any case) is accepted. Other RunAs values return false and stay
        /// in the registry; as with ActivateAtStorage, the flag can only be raised to 1.
        /// </summary>
        private bool UpdateAppIdRunAsInteractiveUser(AppIDRecord appIdRecord, RegistryRecord registryRecord)
        {
            string name = registryRecord.Name.ToString();
            string value = registryRecord.Value.ToString();
            if (registryRecord.Key.ToString().Equals(@"appid\" + appIdRecord.AppId, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(name) &&
                name.Equals("RunAs", StringComparison.InvariantCultureIgnoreCase) &&
                value.Equals("Interactive User", StringComparison.InvariantCultureIgnoreCase)
            )
            {

                if (appIdRecord.RunAsInteractiveUser != 1)
                {
                    appIdRecord.PersistAction = RecordAction.Modify;
                    appIdRecord.RunAsInteractiveUser = 1;
                }

                return true;
            }

            return false;
        }
        #endregion Update AppIds
    }
}
