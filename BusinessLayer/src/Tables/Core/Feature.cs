/*
 * Builds the package's feature list. Parse loads the features of an existing package as Undefined
 * records. For each one it notes whether any condition row names it and how many feature-component
 * rows point at it. Fill then adds the features needed for the changes being made. A per-user
 * feature is added when inserted HKCU registry values or files in per-user directories exist.
 * Per-machine features are sized by ComponentsPerFeature and nested under the per-user feature.
 * For transforms, TryToFindSuitableFeature can pick an existing top-level feature instead, and
 * then Fill adds nothing.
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
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Tables.Core
{
    class Feature : IdentifierTable<FeatureRecord>, IFillable, IParseMsiStrategy
    {
        public override string TableName
        {
            get
            {
                return "Feature";
            }
        }

        /// <summary>
        /// Only records still Undefined (loaded by Parse and unchanged) qualify, and only if they
        /// have no condition row, no parent and a Level from 1 to 32766. The lowest Level wins, and
        /// ties go to the fewest components. For example, A (level 1, 300 components), B (level 1,
        /// 10) and C (level 3, 0) yield B.
        /// </summary>
        public FeatureRecord TryToFindSuitableFeature()
        {
            List<FeatureRecord> tempCollection = this.Values
                .Where(
                    el =>
                    !el.HasCondition && (String.IsNullOrEmpty(el.Feature_Parent)) && el.Level > 0 && el.Level < 32767 && el.PersistAction == RecordAction.Undefined
                ).ToList();
            // Min throws InvalidOperationException on an empty sequence, so the no-match case
            // returns null before it is reached.
            if (tempCollection.Count == 0)
            {
                return null;
            }
            int minLevel = tempCollection.Min(el => el.Level);
            return (from el in tempCollection where el.Level == minLevel orderby el.ComponentCount select el).FirstOrDefault();
        }

        /// <summary>
        /// Creates the features that FeatureComponent.Fill later looks up by the same names, so
        /// this has to run first. Otherwise those lookups fail and are only logged.
        /// </summary>
        public void Fill()
        {
            Stopwatch stopWatch = new Stopwatch();
            Logger.Log(LogLevel.Verbose, PerfomanceTag.GetStartTag("[FillTable]", String.Format("Table: {0}", this.TableName)));
            Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, String.Format("Processing data for the {0} table", this.TableName)));

            stopWatch.Start();

            bool childFeatureCreated = false;
            // Transforms take both feature names from the profile, and other packages use
            // UserPartFeatureName and "Complete". FeatureComponent.Fill repeats these rules and
            // must stay in step with them.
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
            // Reusing an existing feature applies only to transforms whose profile does not demand
            // a new feature. Otherwise the candidate stays null and new features are created.
            if (DB.PackageType == PackageType.Mst && !ProfileConfiguration.CurrentProfile.IsCreateNewFeatureForTransform)
            {
                theSuitableCandidateForUse = this.TryToFindSuitableFeature();
            }

            //Search HKCU registry keys
            foreach (var item in DB.Registry.Where(item => item.Value.PersistAction == RecordAction.Insert))
            {
                // One inserted HKCU registry record is enough to create the per-user feature. The
                // break ensures it is added once.
                if (item.Value.PersistAction != RecordAction.Undefined && item.Value.Root == VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKCU && theSuitableCandidateForUse == null)
                {
                    DB.Feature.AddRecord(perUserFeatureName);
                    childFeatureCreated = true;
                    break;
                }
            }

            //Search HKCU folders
            if (!childFeatureCreated)
            {
                foreach (var item in DB.File.Where(item => item.Value.PersistAction == RecordAction.Insert))
                {
                    // Checked only when the registry pass created nothing. A file counts as
                    // per-user when the directory of its component is per-user, so each inserted
                    // file's component must exist in DB.Component.
                    if (item.Value.PersistAction != RecordAction.Undefined && DB.Directory.IsPerUser(DB.Component[item.Value.Component_].Directory) && theSuitableCandidateForUse == null)
                    {
                        DB.Feature.AddRecord(perUserFeatureName);
                        childFeatureCreated = true;
                        break;
                    }
                }
            }

            // Per-machine features are added only when components are being inserted and no
            // existing feature is reused.
            if (DB.Component.Any(item => item.Value.PersistAction == RecordAction.Insert) && theSuitableCandidateForUse == null)
            {
                if (DB.Component.Count(item => item.Value.PersistAction == RecordAction.Insert) <= ComponentsPerFeature)
                {
                    var addedFeature = DB.Feature.AddRecord(featureName);
                    // When a per-user feature exists, the single per-machine feature becomes its
                    // child.
                    if (childFeatureCreated)
                    {
                        DB.Feature[addedFeature].Feature_Parent = new Identifier(perUserFeatureName);
                    }
                }
                else
                {
                    //Each features may contain no more than 800 components 
                    var countOfFeatures = (int)System.Math.Ceiling((DB.Component.Count(item => item.Value.PersistAction == RecordAction.Insert) * 1.0) / ComponentsPerFeature);
                    // For example, 1700 inserted components give Ceiling(1700 / 800) = 3 features:
                    // "Complete", "Complete1" and "Complete2". Index 0 keeps the bare name,
                    // matching the single-feature branch above.
                    for (int i = 0; i < countOfFeatures; i++)
                    {
                        var addedFeature = DB.Feature.AddRecord(
                            string.Format(i == 0 ? featureName : featureName + "{0}", i));
                        if (childFeatureCreated)
                        {
                            DB.Feature[addedFeature].Feature_Parent = new Identifier(perUserFeatureName);
                        }
                    }
                }
                FeatureRecord perUserFeatureRecord;
                // Every feature added in this run other than the per-user feature becomes its
                // child. Records that are Undefined (parsed) or Update (disabled) keep their
                // parents.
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

            stopWatch.Stop();

            Logger.Log(LogLevel.Verbose, PerfomanceTag.GetCompletedTag("[FillTable]", stopWatch.Elapsed, String.Format("Table: {0}", this.TableName)));
        }

        /// <summary>
        /// Stores a new feature under a unique key derived from the requested name. Its Level is
        /// the INSTALLLEVEL property, or 3 when that property is absent. Convert.ToInt32 throws
        /// FormatException on a non-numeric INSTALLLEVEL.
        /// </summary>
        public Identifier AddRecord(string key)
        {
            var record = new FeatureRecord(NewUniqueKey(key), Convert.ToInt32(DB.Property.ContainsKey("INSTALLLEVEL") ? DB.Property["INSTALLLEVEL"].Value : "3"), 0);
            this[record.Feature] = record;
            return record.Feature;
        }

        /// <summary>
        /// Shared with FeatureComponent.Fill, which moves to the next feature each time this many
        /// components have been counted.
        /// </summary>
        public const int ComponentsPerFeature = 800;

        /// <summary>
        /// For each feature row, the whole condition table and the whole feature-components table
        /// are scanned. A missing table means no condition and zero components.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable conditionTable = msi.Msi.GetTable("condition");
            MsiTable featureComponentTable = msi.Msi.GetTable("featurecomponents");

            MsiTable msiTable = msi.Msi.GetTable("feature");
            if (msiTable != null)
            {
                foreach (MsiRow row in msiTable.Rows)
                {
                    // Columns are read by position. Level and attributes are unboxed directly, so
                    // a null or non-short value there throws InvalidCastException.
                    string featureName = row[0] as string;
                    string featureParent = row[1] as string;
                    string title = row[2] as string;
                    string desc = row[3] as string;
                    short? display = row[4] as short?;
                    short level = (short)row[5];
                    string directory = row[6] as string;
                    short attributes = (short)row[7];
                    var hasCondition = false;
                    var componentCount = 0;
                    if (conditionTable != null) { 
                        foreach (MsiRow rowCondition in conditionTable.Rows)
                        {
                            string featureRowName = rowCondition[0] as string;
                            // Column 0 of a condition row names its feature. One match is enough,
                            // hence the break.
                            if (featureRowName != null && featureRowName.Equals(featureName))
                            {
                                hasCondition = true;
                                break;
                            }
                        }
                    }
                    if (featureComponentTable != null)
                    {
                        foreach (MsiRow rowFeatureComponent in featureComponentTable.Rows)
                        {
                            string nameOfFeatureRef = rowFeatureComponent[0] as string;
                            if (nameOfFeatureRef != null && nameOfFeatureRef.Equals(featureName))
                            {
                                componentCount++;
                            }
                        }
                    }

                    var feature = new Identifier(featureName);
                    var parent = new Identifier(featureParent);
                    var dir = new Identifier(directory);

                    FeatureRecord record = new FeatureRecord(feature,
                                                                 parent,
                                                                 title,
                                                                 desc,
                                                                 display ?? 0,
                                                                 level,
                                                                 dir,
                                                                 (VALVINEX.Common.MsiDllWrapper.FeatureAttributes)attributes,
                                                                 hasCondition, 
                                                                 componentCount ) 
                                                                { PersistAction = RecordAction.Undefined };

                    // A disabled feature under a profile that updates transform features is marked
                    // Update and given Level 32767. Both values keep TryToFindSuitableFeature from
                    // choosing it, and the Update mark keeps Fill from reparenting it.
                    if (ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Features] && 
                        GeneralConfiguration.Temp.DisabledFeatures.Contains((string)feature))
                    {
                        record.PersistAction = RecordAction.Update;
                        record.Level = 32767;
                    }
                    this.Add(feature , record);
                }
            }
        }
    }
}
