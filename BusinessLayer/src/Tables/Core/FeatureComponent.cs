/*
 * Builds the feature-component associations. Parse loads the existing package's rows as Undefined.
 * Fill walks every added or changed component and links it to a feature created by Feature.Fill:
 * per-user components go to the per-user feature, and the rest go to per-machine features. The
 * per-machine features roll over to a new name every ComponentsPerFeature components. When a
 * transform reuses an existing feature, components go to that feature instead, and Fill clones it
 * whenever it fills up. Failed lookups are reported through the messenger, followed by a debug
 * dump of the related tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Tables.Core
{
    class FeatureComponent : TableBase<FeatureComponentKey, FeatureComponentRecord, FeatureComponentIdentifierFactory>, IFillable
        , IParseMsiStrategy
    {
        public override string TableName
        {
            get
            {
                return "FeatureComponents";
            }
        }

        /// <summary>
        /// Returns the first association for the component in enumeration order. A component linked
        /// to several features yields only one of them. An unknown component makes First throw
        /// InvalidOperationException.
        /// </summary>
        public FeatureComponentRecord this[Identifier component]
        {
            get
            {
                return Values.First(value => value.Component == component);
            }
        }

        /// <summary>
        /// The record is stored under the same feature-and-component pair that is returned as its
        /// key.
        /// </summary>
        public FeatureComponentKey AddRecord(Identifier feature, Identifier component)
        {
            var record = new FeatureComponentRecord(feature, component);
            var key = new FeatureComponentKey(feature, component);
            this[key] = record;
            return key;
        }

        /// <summary>
        /// Dumps the registry, feature and feature-component tables to the debug log to help trace
        /// failed lookups in Fill. Any exception while dumping is reported as an error message and
        /// not rethrown, so it does not escape Fill's catch blocks.
        /// </summary>
        private void LogDictionaries()
        {
            try
            {
                Logger.Log(LogLevel.Debug, "========================= DB.Registry BEGIN=========================");
                foreach (KeyValuePair<Identifier, RegistryRecord> rec in DB.Registry)
                {
                    Logger.Log(LogLevel.Debug, String.Format("{0}<{1}>", rec.Key, rec.Value.Name));
                }
                Logger.Log(LogLevel.Debug, String.Format("========================= DB.Registry END; Count {0}=========================", DB.Registry.Count));
                Logger.Log(LogLevel.Debug, "========================= DB.Feature BEGIN=========================");
                foreach (KeyValuePair<Identifier, FeatureRecord> rec in DB.Feature)
                {
                    Logger.Log(LogLevel.Debug, String.Format("{0}<{1}>", rec.Key, rec.Value));
                }
                Logger.Log(LogLevel.Debug, String.Format("========================= DB.Feature END; Count {0} =========================", DB.Feature.Count));
                Logger.Log(LogLevel.Debug, "========================= DB.FeatureComponent BEGIN=========================");
                foreach (KeyValuePair<FeatureComponentKey, FeatureComponentRecord> rec in DB.FeatureComponent)
                {
                    Logger.Log(LogLevel.Debug, String.Format("{0}|{1}<{2}>", rec.Key.FeatureId, rec.Key.ComponentId, rec.Value));
                }
                Logger.Log(LogLevel.Debug, String.Format("========================= DB.FeatureComponent END; Count {0} =========================", DB.FeatureComponent.Count));
            }
            catch (Exception exc)
            {
                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, String.Format("Failed to log dictionaries. \n {0}", exc)));
            }
        }

        public void Fill()
        {
            Stopwatch stopWatch = new Stopwatch();
            Logger.Log(LogLevel.Verbose, PerfomanceTag.GetStartTag("[FillTable]", String.Format("Table: {0}", this.TableName)));
            Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, String.Format("Processing data for the {0} table", this.TableName)));

            stopWatch.Start();
            // count is the numeric suffix of the current target feature. componentsInFeatureCount
            // is the running total that decides when to move to the next feature.
            int count = 0;
            int componentsInFeatureCount = 0;

            var perUserFeatureName = ProfileConfiguration.CurrentProfile.UserPartFeatureName;
            if (DB.PackageType == PackageType.Mst)
            {
                perUserFeatureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerUserName;
            }
            var featureName = "Complete";
            if (DB.PackageType == PackageType.Mst)
            {
                featureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerMachineName;
            }
            FeatureRecord theSuitableCandidateForUse = null;
            // A reused candidate starts the counter at the components it already has. For example,
            // 790 existing components leave room for 10 new ones before a copy is made.
            if (DB.PackageType == PackageType.Mst && !ProfileConfiguration.CurrentProfile.IsCreateNewFeatureForTransform)
            {
                theSuitableCandidateForUse = DB.Feature.TryToFindSuitableFeature();
                if (theSuitableCandidateForUse != null)
                {
                    componentsInFeatureCount = theSuitableCandidateForUse.ComponentCount;
                }
            }
            //Create association for each component
            foreach (var component in DB.Component.Values)
            {
                Logger.Log(LogLevel.Debug, String.Format("FeatureComponent.Fill(1) DB.Component.KeyPath = {0}", component.KeyPath));
                // Undefined components come unchanged from the parsed package and already have
                // their associations. Deleted components get none.
                if (component.PersistAction != RecordAction.Delete && component.PersistAction != RecordAction.Undefined)
                {
                    // Each test needs every bit of its mask set. For example, Attributes 36 (32 |
                    // 4) passes the first and last tests, while Attributes 16 passes none.
                    var hasPerUserKey = ((int)component.Attributes & 4) == 4 || ((int)component.Attributes & 20) == 20 || ((int)component.Attributes & 32) == 32;
                    bool perUserRegistration;
                    try
                    {
                        // True when the key path has the DefaultRegistry prefix and names a
                        // registry record rooted at HKCU. ContainsKey guards the indexer, and a
                        // KeyNotFoundException is still caught, reported and treated as false.
                        perUserRegistration = !Equals(component.KeyPath, null) &&
                            !String.IsNullOrEmpty(component.KeyPath.ToString()) && component.KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry) &&
                            (DB.Registry.ContainsKey(component.KeyPath) && DB.Registry[component.KeyPath] != null && DB.Registry[component.KeyPath].Root == VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKCU);
                    }
                    catch (KeyNotFoundException exc)
                    {
                        string msg = String.Format("FeatureComponent.Fill(2); Failed to find key <{0}> in DB.Registry", component.KeyPath);
                        Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, String.Format("{0}\n{1}", msg, exc)));
                        perUserRegistration = false;
                        LogDictionaries();
                    }
                    bool odbc = DB.ODBCDataSource.GetRegistration(component.Component) == VALVINEX.Common.MsiDllWrapper.ODBCDataSourceRegistration.user;
                    // Components whose identifier starts with "activesetup" in any letter case
                    // skip the per-user branch and are handled as per-machine.
                    bool hasActiveSetup = component.Component.ToString().ToLower().StartsWith("activesetup");
                    bool addedToPerUserFeature = false;
                    // A component is per-user if it has an HKCU registry key path, registers a
                    // user ODBC data source, or installs into a per-user directory.
                    if ((hasPerUserKey && perUserRegistration) || odbc || DB.Directory.IsPerUser(component.Directory))
                    {
                        if (!hasActiveSetup)
                        {
                            Logger.Log(LogLevel.Debug, String.Format("FeatureComponent.Fill(3); Check if DB.Feature contains perUserFeature <{0}>", perUserFeatureName));
                            // Without a candidate, the per-user feature is created on the first
                            // per-user component if it does not exist yet. Creating it also
                            // advances the counter.
                            if (!DB.Feature.ContainsKey(perUserFeatureName) && theSuitableCandidateForUse == null)
                            {
                                componentsInFeatureCount++;
                                DB.Feature.AddRecord(perUserFeatureName);
                            }
                            Logger.Log(LogLevel.Debug, String.Format("FeatureComponent.Fill(4) DB.FeatureComponent.AddRecord: {0}", theSuitableCandidateForUse == null ? perUserFeatureName : theSuitableCandidateForUse.Feature.ToString()));
                            try
                            {
                                // With a candidate, per-user components go into the candidate
                                // rather than into a separate per-user feature.
                                DB.FeatureComponent.AddRecord(theSuitableCandidateForUse == null ? DB.Feature[perUserFeatureName].Feature : theSuitableCandidateForUse.Feature, component.Component);
                            }
                            catch (KeyNotFoundException exc)
                            {
                                string msg = String.Format("FeatureComponent.Fill(5) DB.FeatureComponent.AddRecord failed, perUserFeatureName <{0}>", perUserFeatureName);
                                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, String.Format("{0}\n{1}", msg, exc)));
                                LogDictionaries();
                            }
                            // Without a candidate, a per-user component is linked only to the
                            // per-user feature. It skips the per-machine counting and rollover
                            // below.
                            if (theSuitableCandidateForUse == null)
                            {
                                continue;
                            }
                            componentsInFeatureCount++;
                            // Flags the component as already linked and counted, so the code below
                            // neither counts it again nor adds a second association to the
                            // candidate.
                            addedToPerUserFeature = true;
                        }
                    }
                    //Only 800 components per feature as stated in:
                    // http://msdn.microsoft.com/en-us/library/aa369536.aspx
                    if (!addedToPerUserFeature)
                    {
                        componentsInFeatureCount++;
                    }
                    if (theSuitableCandidateForUse == null)
                    {
                        // Count 0 gives the bare name, and count 2 gives, for example,
                        // "Complete2". The feature must already exist in DB.Feature, otherwise the
                        // lookup throws and is only logged.
                        string perMachineFeatureName = string.Format((count == 0 ? featureName : featureName + "{0}"), count);
                        Logger.Log(LogLevel.Debug, String.Format("FeatureComponent.Fill(6) DB.FeatureComponent.AddRecord: {0}", perMachineFeatureName));
                        try
                        {
                            DB.FeatureComponent.AddRecord(DB.Feature[perMachineFeatureName].Feature, component.Component);
                        }
                        catch (KeyNotFoundException exc)
                        {
                            string msg = String.Format("FeatureComponent.Fill(7); DB.FeatureComponent.AddRecord failed, Feature <{0}>, Component <{1}>", perMachineFeatureName, component.Component);
                            Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, String.Format("{0}\n{1}", msg, exc)));
                            LogDictionaries();
                        }

                        // For example, with no per-user feature created, the 800th component goes
                        // to "Complete", count becomes 1, and the 801st goes to "Complete1".
                        if (componentsInFeatureCount % Feature.ComponentsPerFeature == 0)
                        {
                            //Split features big featuer with 800+ components with smaller ones and keep every feature smaller then 800 components
                            //Add new feature
                            count++;
                        }
                    }
                    else if (!addedToPerUserFeature)
                    {
                        try
                        {
                            DB.FeatureComponent.AddRecord(DB.Feature[theSuitableCandidateForUse.Feature].Feature, component.Component);
                        }
                        catch (KeyNotFoundException exc)
                        {
                            string msg = String.Format("FeatureComponent.Fill(8); DB.FeatureComponent.AddRecord failed, Feature <{0}>, Component <{1}>", theSuitableCandidateForUse.Feature, component.Component);
                            Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, String.Format("{0}\n{1}", msg, exc)));
                            LogDictionaries();
                        }
                    }
                    // At each multiple of 800, a copy of the candidate is added as an Insert
                    // record, named with the candidate's name plus count, e.g. "Main1". The copy
                    // keeps the parent, title, description, display, level, directory and
                    // attributes. Later components fill the copy, and because the running counter
                    // continues, the next rollover comes at 1600.
                    if ((componentsInFeatureCount % Feature.ComponentsPerFeature == 0) && theSuitableCandidateForUse != null)
                    {
                        count++;
                        FeatureRecord fRec = new FeatureRecord(new Identifier(String.Format(theSuitableCandidateForUse.Feature + "{0}", count)), 
                                                                theSuitableCandidateForUse.Feature_Parent, theSuitableCandidateForUse.Title, 
                                                                theSuitableCandidateForUse.Description, theSuitableCandidateForUse.Display, 
                                                                theSuitableCandidateForUse.Level, theSuitableCandidateForUse.Directory, 
                                                                theSuitableCandidateForUse.Attributes, false, 0)
                                                                { PersistAction = RecordAction.Insert };
                        DB.Feature.Add(fRec.Feature, fRec);
                        theSuitableCandidateForUse = fRec;
                    }

                }
            }
            try
            {
                FeatureRecord perUserFeatureRecord;
                // Same reparenting as in Feature.Fill: features added in this run, including the
                // copies made above, become children of the per-user feature. Undefined and Update
                // records keep their parents.
                if (DB.Feature.TryGetValue(perUserFeatureName, out perUserFeatureRecord))
                {
                    foreach (var perMachineFeatureRecord in DB.Feature.Values)
                    {
                        if (perMachineFeatureRecord.PersistAction != RecordAction.Undefined && perMachineFeatureRecord.PersistAction != RecordAction.Update && perMachineFeatureRecord.Feature != DB.Feature[perUserFeatureName].Feature)
                        {
                            perMachineFeatureRecord.Feature_Parent = DB.Feature[perUserFeatureName].Feature;
                        }
                    }
                }
            }
            catch (KeyNotFoundException exc)
            {
                string msg = String.Format("FeatureComponent.Fill(9); Failed, Feature <{0}>", perUserFeatureName);
                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, String.Format("{0}\n{1}", msg, exc)));
                LogDictionaries();
            }

            stopWatch.Stop();

            Logger.Log(LogLevel.Verbose, PerfomanceTag.GetCompletedTag("[FillTable]", stopWatch.Elapsed, String.Format("Table: {0}", this.TableName)));
        }

        /// <summary>
        /// Column 0 is the feature and column 1 the component. Each row becomes an Undefined
        /// association keyed by that pair. Nothing is loaded when the table is absent.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable msiTable = msi.Msi.GetTable("featurecomponents");

            if (msiTable != null)
            {
                foreach (MsiRow row in msiTable.Rows)
                {
                    string featureRef = row[0] as string;
                    string componentRef = row[1] as string;

                    var feature = new Identifier(featureRef);
                    var component = new Identifier(componentRef);

                    var fc = new FeatureComponentRecord(feature, component) { PersistAction = RecordAction.Undefined };
                    var fcKey = new FeatureComponentKey(fc);

                    this.Add(fcKey, fc);
                }
            }
        }

        /// <summary>
        /// Marks every association of the component as Delete but keeps them in the table, unlike
        /// RemoveAllComponent, which drops them.
        /// </summary>
        public void DeleteAllComponent(Identifier componentId)
        {
            foreach (var record in this.Where(item => item.Key.ComponentId == componentId))
            {
                record.Value.PersistAction = RecordAction.Delete;
            }
        }

        public void RemoveAllComponent(Identifier componentId)
        {
            // Keys are copied into a list first so the table is not modified while it is being
            // enumerated.
            var recordsToRemove = new List<FeatureComponentKey>(this.Where(item => item.Key.ComponentId == componentId).Select(record => record.Key));
            foreach (var record in recordsToRemove)
            {
                this.Remove(record);
            }
        }
    }
}
