/*
 * Produces a Windows Installer transform that records property, feature and directory changes
 * without altering the package itself. The package is copied to a temporary file and opened for
 * transacted edits. The changes are written into the copy, and the transform is generated as the
 * difference between the copy and the read-only original. Each directory change becomes a type 51
 * custom action placed in InstallExecuteSequence just below CostFinalize, and existing rows are
 * shifted upward when the needed numbers are taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Utils.MachineConfiguration;
using Microsoft.Deployment.WindowsInstaller;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace BusinessLayer.Tailoring
{
    public static class MstBuilder
    {
        /// <summary>
        /// Each directory name is appended to this to form a custom action name, for example
        /// INSTALLDIR becomes VALVINEX_SetINSTALLDIR before any counter suffix is added.
        /// </summary>
        public static readonly string CustomActionPrefix = "VALVINEX_Set";

        /// <summary>
        /// properties must be non-null and the package must exist, or it throws before anything is
        /// copied; features and directories are enumerated, so they are expected to be non-null
        /// too.
        /// </summary>
        public static void BuildMstBasedOnChanges(string msiFilePath, string targetMstFilePath, IEnumerable<PropertyItem> properties, IEnumerable<FeatureItem> features, int installLevel, IEnumerable<PropertyItem> directories)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }
            if (!ZlpIOHelper.FileExists(msiFilePath))
            {
                throw new ArgumentException();
            }

            // GetTempFileName creates an empty file that the copy overwrites, so the original is
            // only ever opened read-only here.
            var tempMsiPath = System.IO.Path.GetTempFileName();

            ZlpIOHelper.CopyFile(msiFilePath, tempMsiPath, true);
            try
            {
                using (var targetDataBase = new Database(tempMsiPath, DatabaseOpenMode.Transact))
                {
                    // If WriteDirectoriesChanges throws because CostFinalize is missing,
                    // GenerateTransform is never reached, no transform is written, and the error
                    // is logged and rethrown.
                    WritePropertiesChanges(targetDataBase, properties);
                    WriteFeaturesChanges(targetDataBase, features, installLevel);
                    WriteDirectoriesChanges(targetDataBase, directories, true);

                    using (var originalDatabase = new Database(msiFilePath, DatabaseOpenMode.ReadOnly))
                    {
                        // Only rows that differ between the edited copy and the original go into
                        // the transform, so untouched rows are not part of it.
                        targetDataBase.GenerateTransform(originalDatabase, targetMstFilePath);
                        // Adds summary info to the same transform file, with no errors ignored and
                        // no validation conditions set.
                        targetDataBase.CreateTransformSummaryInfo(originalDatabase, targetMstFilePath, TransformErrors.None, TransformValidations.None);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Eror Writing database.");
                throw;
            }
            finally
            {
                // The temporary copy is removed whether the build succeeded or threw.
                ZlpIOHelper.DeleteFile(tempMsiPath);
            }
        }

        /// <summary>
        /// Features are switched through their Level relative to istallLevel, since Windows
        /// Installer selects a feature when its Level is nonzero and not above INSTALLLEVEL.
        /// Example: with istallLevel 3, an installed-locally feature gets Level 3 and a
        /// not-installed one gets 4.
        /// </summary>
        private static void WriteFeaturesChanges(Database targetDataBase, IEnumerable<FeatureItem> features, int istallLevel)
        {
            // The table is created only when there is something to write and it is absent; UPDATEs
            // against that new, empty table match no rows.
            if (features.Count() > 0 && !targetDataBase.Tables.Contains("Feature"))
            {
                var createTableSqlQuery = "CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL, `Feature_Parent` CHAR(38), `Title` CHAR(64) LOCALIZABLE, `Description` CHAR(255) LOCALIZABLE, `Display` SHORT, `Level` SHORT NOT NULL, `Directory_` CHAR(72), `Attributes` SHORT NOT NULL  PRIMARY KEY `Feature`)";

                targetDataBase.Execute(createTableSqlQuery);
            }

            var notInstalledLevel = istallLevel + 1;

            foreach (var feature in features)
            {
                // A feature whose NewValue matches none of these branches is left unchanged.
                if(feature.NewValue == FeatureItemValue.InstalledLocaly)
                {
                    var record = targetDataBase.CreateRecord(3);

                    // Field 0 is not a parameter: field 1 binds the first ?, field 2 the second.
                    record[0] = string.Empty;
                    record[1] = istallLevel.ToString();
                    record[2] = feature.Name;

                    targetDataBase.Execute("UPDATE `Feature` SET `Feature`.`Level` = ? WHERE `Feature`.`Feature` = ?", record);

                }
                else if (feature.NewValue == FeatureItemValue.Advertised)
                {
                    // Advertised and run-from-source keep the install level and change only the
                    // Attributes bits returned by FeatureHelper.
                    var newAttributes = FeatureHelper.SetAdvertised(feature.Attributes);

                    var record = targetDataBase.CreateRecord(4);

                    record[0] = string.Empty;
                    record[1] = istallLevel.ToString();
                    record[2] = newAttributes.ToString();
                    record[3] = feature.Name;

                    targetDataBase.Execute("UPDATE `Feature` SET `Feature`.`Level` = ?, `Feature`.`Attributes`=? WHERE `Feature`.`Feature` = ?", record);
                }
                else if (feature.NewValue == FeatureItemValue.RunFromSource)
                {
                    var newAttributes = FeatureHelper.SetRunFromSource(feature.Attributes);

                    var record = targetDataBase.CreateRecord(4);

                    record[0] = string.Empty;
                    record[1] = istallLevel.ToString();
                    record[2] = newAttributes.ToString();
                    record[3] = feature.Name;

                    targetDataBase.Execute("UPDATE `Feature` SET `Feature`.`Level` = ?, `Feature`.`Attributes`=? WHERE `Feature`.`Feature` = ?", record);
                }
                else if (feature.NewValue == FeatureItemValue.NotInstalled)
                {
                    var record = targetDataBase.CreateRecord(3);

                    record[0] = string.Empty;
                    // One above the install level, so the feature falls outside the selected set.
                    record[1] = notInstalledLevel.ToString();
                    record[2] = feature.Name;

                    targetDataBase.Execute("UPDATE `Feature` SET `Feature`.`Level` = ? WHERE `Feature`.`Feature` = ?", record);
                }
            }
        }

        /// <summary>
        /// Each property is applied by its CapturedState, and the first matching branch wins: an
        /// AddedByUser property with a blank value is deleted by the Removed branch and never
        /// reaches the AddedByUser branch.
        /// </summary>
        private static void WritePropertiesChanges(Database targetDataBase, IEnumerable<PropertyItem> properties)
        {
            if (properties.Count() > 0 && !targetDataBase.Tables.Contains("Property"))
            {
                // In a Windows Installer column definition CHAR(0) means a string of unlimited
                // length.
                var createTableSqlQuery = "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` CHAR(0) NOT NULL LOCALIZABLE  PRIMARY KEY `Property`)";

                targetDataBase.Execute(createTableSqlQuery);
            }

            foreach (var property in properties)
            {
                // This is an upsert: an existing row is edited in place through the view,
                // otherwise a new row is inserted.
                if (property.CapturedState == ItemCapturedState.Updated)
                {
                    var record = targetDataBase.CreateRecord(3);

                    record[0] = string.Empty;
                    record[1] = property.Name;
                    record[2] = string.Empty;


                    using (var view = targetDataBase.OpenView("SELECT * FROM `Property` WHERE `Property`.`Property` = ?"))
                    {
                        view.Execute(record);
                        var row = view.FirstOrDefault();

                        if (row != null)
                        {
                            row.SetString("Value", property.NewValue);
                            // The record is written back through the view it was fetched from, so
                            // this must happen before the view is disposed.
                            view.Update(row);
                        }
                        else
                        {
                            row = targetDataBase.CreateRecord(3);

                            row[0] = string.Empty;
                            row[1] = property.Name;
                            row[2] = property.NewValue;

                            targetDataBase.Execute("INSERT INTO `Property` (`Property`.`Property`, `Property`.`Value`) VALUES (?, ?)", row);
                        }
                    }
                }
                else if (property.CapturedState == ItemCapturedState.Added)
                {
                    // No lookup is done here, so the name is expected to be absent from the table.
                    var record = targetDataBase.CreateRecord(3);

                    record[0] = string.Empty;
                    record[1] = property.Name;
                    record[2] = property.NewValue;

                    targetDataBase.Execute("INSERT INTO `Property` (`Property`.`Property`, `Property`.`Value`) VALUES (?, ?)", record);
                }
                else if (property.CapturedState == ItemCapturedState.Removed || (property.CapturedState == ItemCapturedState.AddedByUser && string.IsNullOrWhiteSpace(property.NewValue)))
                {
                    var record = targetDataBase.CreateRecord(3);

                    record[0] = string.Empty;
                    record[1] = property.Name;
                    record[2] = string.Empty;

                    targetDataBase.Execute("DELETE FROM `Property` WHERE `Property`.`Property` = ?", record);
                }
                else if (property.CapturedState == ItemCapturedState.AddedByUser)
                {
                    // Only non-blank values reach this branch; it is the same upsert as Updated,
                    // except that the insert runs after the view is closed.
                    var record = targetDataBase.CreateRecord(3);

                    record[0] = string.Empty;
                    record[1] = property.Name;
                    record[2] = string.Empty;

                    Record row = null;

                    using (var view = targetDataBase.OpenView("SELECT * FROM `Property` WHERE `Property`.`Property` = ?"))
                    {
                        view.Execute(record);
                        row = view.FirstOrDefault();

                        if (row != null)
                        {
                            row.SetString("Value", property.NewValue);
                            view.Update(row);
                        }
                    }

                    if(row == null)
                    {
                        row = targetDataBase.CreateRecord(3);

                        row[0] = string.Empty;
                        row[1] = property.Name;
                        row[2] = property.NewValue;

                        targetDataBase.Execute("INSERT INTO `Property` (`Property`.`Property`, `Property`.`Value`) VALUES (?, ?)", row);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a path into formatted text by replacing the first matching custom directory prefix
        /// with [DirId]. Example: with FullPath C:\App and DirId APPDIR, C:\App\bin becomes
        /// [APPDIR]bin, C:\App becomes [APPDIR], and C:\Apple stays unchanged because the next
        /// character is not a separator.
        /// </summary>
        private static string EncodePath(string path)
        {
            // The first match returns, so enumeration order decides between nested directories.
            foreach (var customDirectory in GeneralConfiguration.CurrentMachineCustomDirectories)
            {
                // TARGETDIR is never used as a replacement, and prefix matching ignores case.
                if (!customDirectory.DirId.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase) && path.StartsWith(customDirectory.FullPath, StringComparison.InvariantCultureIgnoreCase)
                    && (path.Length == customDirectory.FullPath.Length || path[customDirectory.FullPath.Length] == '\\' || path[customDirectory.FullPath.Length] == '/'))
                {
                    // The +1 drops the separator after the prefix; Math.Min keeps Substring in
                    // range when the path equals the prefix.
                    var realCustomDirecorryLength = customDirectory.FullPath.Length + 1;
                    return string.Format("[{0}]{1}", customDirectory.DirId, path.Substring(Math.Min(realCustomDirecorryLength, path.Length)));
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the Action names already in the package, or an empty list when the table is
        /// absent; GetNextCustomActionName later adds to that list.
        /// </summary>
        private static List<string> LoadCustomActions(Database targetDataBase)
        {
            if (!targetDataBase.Tables.Contains("CustomAction"))
            {
                return new List<string>();
            }

            using (var view = targetDataBase.OpenView("SELECT `Action`, `Type`, `Source`, `Target` FROM `CustomAction`"))
            {
                view.Execute();
                return view
                    .Select(row => row["Action"].ToString())
                    .ToList();
            }
        }

        /// <summary>
        /// Appends 1, 2, and so on until the name is free, comparing case-insensitively. Example:
        /// if VALVINEX_SetINSTALLDIR and VALVINEX_SetINSTALLDIR1 exist, the result is
        /// VALVINEX_SetINSTALLDIR2.
        /// </summary>
        private static string GetNextCustomActionName(List<string> customActions, string propertyName)
        {
            var counter = 0;
            var newName = propertyName;

            while (customActions.Any(action => string.Equals(action, newName, StringComparison.OrdinalIgnoreCase)))
            {
                newName = propertyName + (++counter);
            }

            // Recording the name stops later calls in the same run from returning it again.
            customActions.Add(newName);
            return newName;
        }

        /// <summary>
        /// Returns every row ordered by Sequence and reports the CostFinalize row through the out
        /// parameter; when the table is absent these are an empty list and null.
        /// </summary>
        private static List<InstallExecuteSequenceItem> LoadInstallSequence(Database targetDataBase, out InstallExecuteSequenceItem costFinalizeSequenceItem)
        {
            if (!targetDataBase.Tables.Contains("InstallExecuteSequence"))
            {
                costFinalizeSequenceItem = null;
                return new List<InstallExecuteSequenceItem>();
            }

            using (var view = targetDataBase.OpenView("SELECT `Action`, `Condition`, `Sequence` FROM `InstallExecuteSequence`"))
            {
                view.Execute();
                InstallExecuteSequenceItem foundedCostFinalizeSequenceItem = null;
                var result = view.Select(row =>
                {
                    var action = row["Action"].ToString();
                    var condition = row["Condition"].ToString();
                    // A null Sequence converts to 0.
                    var sequence = Convert.ToInt32(row["Sequence"]?.ToString());

                    var sequenceItem = new InstallExecuteSequenceItem()
                    {
                        Action = action,
                        Condition = condition,
                        Sequence = sequence
                    };

                    if (string.Equals(action, "CostFinalize", StringComparison.OrdinalIgnoreCase))
                    {
                        foundedCostFinalizeSequenceItem = sequenceItem;
                    }

                    return sequenceItem;
                })
                .OrderBy(item => item.Sequence)
                .ToList();

                // Assigned only after ToList has enumerated, because the Select lambda sets the
                // captured variable during enumeration.
                costFinalizeSequenceItem = foundedCostFinalizeSequenceItem;

                return result;
            }
        }

        /// <summary>
        /// Rows are shifted up, not deleted: BuildSequenceToRemove computes new numbers from
        /// firstItemToMove.Sequence, and each UPDATE matches by Action, the table key, so it does
        /// not depend on numbers already rewritten.
        /// </summary>
        private static void RemoveSequence(Database targetDataBase, List<InstallExecuteSequenceItem> initialSequence, InstallExecuteSequenceItem firstItemToMove, int itemsNumberToMove)
        {
            List<InstallExecuteSequenceItem> listOfItemsToBeMoved;

            BuildSequenceToRemove(initialSequence, out listOfItemsToBeMoved, firstItemToMove.Sequence, itemsNumberToMove);

            listOfItemsToBeMoved.ForEach(itemToRemove =>
            {
                var record = targetDataBase.CreateRecord(3);

                record[0] = string.Empty;
                record[1] = itemToRemove.Sequence.ToString();
                record[2] = itemToRemove.Action;

                targetDataBase.Execute("UPDATE `InstallExecuteSequence` SET `InstallExecuteSequence`.`Sequence` = ? WHERE `InstallExecuteSequence`.`Action` = ?", record);
            });

        }

        /// <summary>
        /// Takes the occupied numbers in the block [first, first+count) from lowest to highest and
        /// moves them upward from first+count. Any row already at a target number joins the queue,
        /// so the whole chain shifts in its order without collisions.
        /// </summary>
        private static void BuildSequenceToRemove(List<InstallExecuteSequenceItem> initialSequence, out List<InstallExecuteSequenceItem> listOfItemsToBeMoved, int firstSequenceNumberToMove, int itemsNumberToMove)
        {
            // The capacity is only a hint, since chained rows can make the list longer than
            // itemsNumberToMove.
            listOfItemsToBeMoved = new List<InstallExecuteSequenceItem>(itemsNumberToMove);

            var itemsToBemoved = new Queue<InstallExecuteSequenceItem>();

            // Example: first=100 and count=2 with rows at 100, 101 and 102 move 100 to 102, 101 to
            // 103, and 102 to 104.
            Enumerable.Range(firstSequenceNumberToMove, itemsNumberToMove)
                .ToList()
                .ForEach(sequenceNumberToCheck =>
                {
                    var sequenceItemToAdd = initialSequence.FirstOrDefault(itemToCheck => itemToCheck.Sequence == sequenceNumberToCheck);

                    if (sequenceItemToAdd != null)
                    {
                        itemsToBemoved.Enqueue(sequenceItemToAdd);
                    }
                });

            var targetSequenceNumber = firstSequenceNumberToMove + itemsNumberToMove;

            while (itemsToBemoved.Count > 0)
            {
                var item = itemsToBemoved.Dequeue();

                // Occupancy is checked against original numbers; targets start above the block and
                // only grow, so each original row is queued at most once.
                var itemToSwap = initialSequence.FirstOrDefault(itemToCheck => itemToCheck.Sequence == targetSequenceNumber);

                if (itemToSwap != null)
                {
                    itemsToBemoved.Enqueue(itemToSwap);
                }

                // Copies are returned, so initialSequence keeps its old numbers.
                listOfItemsToBeMoved.Add(new InstallExecuteSequenceItem()
                {
                    Action = item.Action,
                    Condition = item.Condition,
                    Sequence = targetSequenceNumber++
                });
            }
        }
        /// <summary>
        /// Adds one type 51 custom action per directory and schedules each just below CostFinalize.
        /// Throws InvalidOperationException when there is no CostFinalize row, even for an empty
        /// directory list.
        /// </summary>
        public static void WriteDirectoriesChanges(Database targetDataBase, IEnumerable<PropertyItem> directories, bool usePathEncoding)
        {
            InstallExecuteSequenceItem costFinalizeSequenceItem;

            var sequence = LoadInstallSequence(targetDataBase, out costFinalizeSequenceItem);

            if (costFinalizeSequenceItem == null)
            {
                throw new InvalidOperationException("Can't find CostFinalize actione sequence number!");
            }

            var initialCostFinalizeSequenceNumber = costFinalizeSequenceItem.Sequence;
            // Candidate slots count down from one below CostFinalize: the first directory gets
            // CF-1 and the next CF-2, so directories run in reverse input order.
            var costFinalizeSequenceNumber = initialCostFinalizeSequenceNumber - 1;
            var collectionOfItems = (directories as PropertyItem[]) ?? directories.ToArray();
            var directoriesCount = collectionOfItems.Count();

            var sequenceNumberQueue = new Queue<int>();

            var itemsNumberToMove = 0;

            Enumerable
                .Range(0, directoriesCount)
                .ToList()
                .ForEach(number =>
                {
                    var sequenceNumberToAdd = costFinalizeSequenceNumber - number;

                    sequenceNumberQueue.Enqueue(sequenceNumberToAdd);

                    // Only the highest occupied slot counts; itemsNumberToMove is how far every
                    // slot must move up so that the lowest one lands just above it.
                    if (sequence.Any(sequenceItem => sequenceItem.Sequence == sequenceNumberToAdd) && itemsNumberToMove == 0)
                    {
                        itemsNumberToMove = directoriesCount - number;
                    }
                });

            // Example: CostFinalize at 1000, three directories, 999 free and 998 taken gives
            // itemsNumberToMove 2. The directories get 1001, 1000 and 999, and the rows at 1000
            // and 1001 move up from 1002.
            if (itemsNumberToMove != 0)
            {
                sequenceNumberQueue = new Queue<int>();
                Enumerable
                .Range(0, directoriesCount)
                .ToList()
                .ForEach(number =>
                {
                    sequenceNumberQueue.Enqueue(costFinalizeSequenceNumber - number + itemsNumberToMove);
                });
                // The moved block starts at CostFinalize itself, so CostFinalize stays after every
                // new action.
                RemoveSequence(targetDataBase, sequence, costFinalizeSequenceItem, itemsNumberToMove);
            }

            var actions = LoadCustomActions(targetDataBase);

            if (collectionOfItems.Count() > 0 && !targetDataBase.Tables.Contains("CustomAction"))
            {
                var createCustomActionTableSqlQuery = "CREATE TABLE `CustomAction` (`Action` CHAR(72) NOT NULL, `Type` SHORT NOT NULL, `Source` CHAR(72), `Target` CHAR(255)  PRIMARY KEY `Action`)";

                targetDataBase.Execute(createCustomActionTableSqlQuery);
            }

            foreach (var directoryItem in collectionOfItems)
            {
                var customActionBaseName = string.Format("{0}{1}", CustomActionPrefix, directoryItem.Name);
                var customActionName = GetNextCustomActionName(actions, customActionBaseName);

                // Type 51 sets the property named in Source to the formatted Target at run time.
                int customActionType = 51;

                // With encoding, a path under a known custom directory becomes [DirId]-relative
                // text.
                var directoryValue = usePathEncoding ? EncodePath(directoryItem.NewValue) : directoryItem.NewValue;

                var customActionsRecord = targetDataBase.CreateRecord(5);

                customActionsRecord[0] = string.Empty;
                customActionsRecord[1] = customActionName;
                customActionsRecord[2] = customActionType.ToString();
                customActionsRecord[3] = directoryItem.Name;
                customActionsRecord[4] = directoryValue;

                targetDataBase.Execute("INSERT INTO `CustomAction` (`Action`, `Type`, `Source`, `Target`) VALUES (?, ?, ?, ?)", customActionsRecord);

                targetDataBase.CreateRecord(4);

                customActionsRecord[0] = string.Empty;
                customActionsRecord[1] = customActionName;
                customActionsRecord[2] = string.Empty;
                // Slots are dequeued in the order they were queued, so the nth directory gets the
                // nth slot.
                customActionsRecord[3] = sequenceNumberQueue.Dequeue().ToString();

                // An empty Condition means the action runs whenever its sequence is reached.
                targetDataBase.Execute("INSERT INTO `InstallExecuteSequence` (`Action`, `Condition`, `Sequence`) VALUES (?, ?, ?)", customActionsRecord);
            }
        }

    }
}
