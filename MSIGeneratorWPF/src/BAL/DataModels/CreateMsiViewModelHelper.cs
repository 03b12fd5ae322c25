/*
 * Static helpers for the package editor's tree and list views. They export selected filesystem and
 * registry nodes to disk, build view-item collections from the diff model, find items by backslash
 * path, set include flags on registry subtrees, and open Explorer or Regedit at a node. Export
 * picks a dialog by the node's type and hands the chosen path to the node's own Export or CopyTo,
 * gathering copy failures in the one collection it returns. The list builders flatten a tree of
 * TreeViewItemShortNew by walking Children recursively, while the tree builders wrap each root
 * model object in a new item with no parent.
 */
using System;
using BusinessLayer.Common.Constants;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.TreeProcessing.ImportExport;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.Collections;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class CreateMsiViewModelHelper
    {
        /// <summary>
        /// Returns the per-file errors gathered by CopyTo. The collection is empty when the user
        /// cancels a dialog or the node is not of the expected type, and registry exports never add
        /// to it. With more than one row in selectedItems the export switches to batch mode, and
        /// selectedItem's include visibility decides which side's flags filter those rows.
        /// </summary>
        public static ObservableCollection<KeyValuePair<TFile, string>> Export(TNode node, IList selectedItems, TreeViewItemShortNew selectedItem, bool inclTreeViewIsFocused)
        {
            var errors = new ObservableCollection<KeyValuePair<TFile, string>>();
            switch (node.ItemType)
            {
                case TNode.NodeType.RegistryKey:
                case TNode.NodeType.RegistryValue:
                    var myDialog = new SaveFileDialog
                    {
                        Title = "Please, select target reg file name",
                        CheckPathExists = true,
                        DefaultExt = ".reg",
                        AddExtension = true,
                        Filter = "Registry files|*.reg",
                        FilterIndex = 0,
                        OverwritePrompt = true,
                        ValidateNames = true
                    };
                    // ShowDialog returns a nullable bool, and cancelling or closing the dialog
                    // gives false, which ends the export before anything is written.
                    var result = myDialog.ShowDialog();

                    if (!result.Value)
                    {
                        return errors;
                    }

                    if (myDialog.FileName != string.Empty)
                    {
                        Logger.Log(LogLevel.DEBUG, PerfomanceTag.GetStartTag("[ExportRegistry]"));
                        var sw = new Stopwatch();
                        sw.Start();

                        // A lone registry value is exported on its own, while several selected
                        // rows are all appended to the one chosen .reg file.
                        if (node is TRegValue)
                        {
                            var inclExcl = selectedItem.IsVisibleIncl;

                            if (selectedItems != null && selectedItems.Count > 1)
                            {
                                var selectedNodes = selectedItems.Cast<object>()
                                    .Select(selectedRow => new { key = selectedRow, value = selectedRow as TreeViewItemShortNew })
                                    .Where(a => a.value != null && inclExcl ? a.value.IsVisibleIncl : a.value.IsVisibleExcl)
                                    .Select(a => a.value).ToList();

                                // Export returns the writer it used, and passing that writer into
                                // the next call makes each later value write to the same open
                                // stream instead of starting a new file.
                                StreamWriter writer = null;

                                try
                                {
                                    foreach (var item in selectedNodes)
                                    {
                                        writer = (item.DiffFileNode as TRegValue).Export(myDialog.FileName, writer);
                                    }
                                }
                                finally
                                {
                                    // Disposing once here closes the shared file even when one of
                                    // the value exports throws partway through the loop.
                                    writer?.Dispose();
                                }
                            }
                            else
                            {
                                (node as TRegValue).Export(myDialog.FileName);
                            }
                        }

                        // A key is exported with the side, include or exclude, that the selected
                        // item is visible on.
                        if (node is TRegKey)
                        {
                            (node as TRegKey).Export(myDialog.FileName, selectedItem.IsVisibleIncl ? IncExcl.Incl : IncExcl.Excl);
                        }

                        sw.Stop();
                        Logger.Log(LogLevel.DEBUG, PerfomanceTag.GetCompletedTag("[ExportRegistry]", sw.Elapsed));
                    }

                    break;
                case TNode.NodeType.Directory:
                    // For a directory, the user picks a target folder rather than a file name.
                    var dialog = new CommonOpenFileDialog
                    {
                        IsFolderPicker = true,
                        InitialDirectory = Environment.SpecialFolder.MyComputer.ToString(),
                        Title = Messages.GetText("SELECT_EXPORT_FOLDER")
                    };

                    if (dialog.ShowDialog() != CommonFileDialogResult.Ok || string.IsNullOrEmpty(dialog.FileName))
                    {
                        return errors;
                    }

                    if (!(node is TDirectory directory))
                    {
                        return errors;
                    }

                    // Here inclTreeViewIsFocused, not selectedItem, picks the side. The copy
                    // overwrites existing files, and each failure is added to errors.
                    directory.CopyTo(dialog.FileName, true, errors, inclTreeViewIsFocused ? IncExcl.Incl : IncExcl.Excl);

                    break;
                case TNode.NodeType.File:
                    // With several file rows selected, the user picks one target folder for all of
                    // them. Rows whose node is not a TFile are skipped.
                    if (selectedItems != null && selectedItems.Count > 1)
                    {
                        var dialogFile = new CommonOpenFileDialog
                        {
                            IsFolderPicker = true, 
                            InitialDirectory = Environment.SpecialFolder.MyComputer.ToString(), 
                            Title = Messages.GetText("SELECT_EXPORT_FOLDER")
                        };

                        if (dialogFile.ShowDialog() != CommonFileDialogResult.Ok || string.IsNullOrEmpty(dialogFile.FileName))
                        {
                            return errors;
                        }

                        Logger.Log(LogLevel.DEBUG, PerfomanceTag.GetStartTag("[ExportFiles]"));
                        var sw = new Stopwatch();
                        sw.Start();

                        var inclExcl = selectedItem.IsVisibleIncl;

                        foreach (var item in selectedItems.Cast<object>()
                            .Select(selectedRow => new { key = selectedRow, value = selectedRow as TreeViewItemShortNew }).Where(a => a.value != null && inclExcl ? a.value.IsVisibleIncl : a.value.IsVisibleExcl)
                            .Select(a => a.value).ToList())
                        {
                            if (!(item.DiffFileNode is TFile fileNode))
                            {
                                continue;
                            }

                            // Each file lands directly in the chosen folder under its bare Name.
                            // Because overwrite is on, a later selected file with the same Name
                            // replaces an earlier one.
                            var destFile = dialogFile.FileName + "\\" + fileNode.Name;

                            fileNode.CopyTo(destFile, true, errors);
                        }

                        sw.Stop();
                        Logger.Log(LogLevel.DEBUG, PerfomanceTag.GetCompletedTag("[ExportFiles]", sw.Elapsed));
                    }
                    else
                    {
                        // The single-file dialog is prefilled with node.ID's file name and
                        // extension. DereferenceLinks is false, so picking a shortcut returns the
                        // .lnk path itself rather than its target.
                        var myDialogFile = new SaveFileDialog
                        {
                            Title = Messages.GetText("SELECT_TARGET_FILENAME"),
                            FileName = ZlpPathHelper.GetFileNameFromFilePath(node.ID),
                            DefaultExt = ZlpPathHelper.GetExtension(node.ID), 
                            ValidateNames = true,
                            OverwritePrompt = true,
                            DereferenceLinks = false
                        };

                        var resultFile = myDialogFile.ShowDialog();

                        if (!resultFile.Value)
                        {
                            return errors;
                        }

                        if (string.IsNullOrEmpty(myDialogFile.FileName))
                        {
                            return errors;
                        }

                        if (!(node is TFile fileNode))
                        {
                            return errors;
                        }

                        fileNode.CopyTo(myDialogFile.FileName, true, errors);
                    }

                    break;
            }

            return errors;
        }

        /// <summary>
        /// Splits only at the first backslash. For "A\B\C", "A" is matched among itemsList and
        /// "B\C" is searched among its children. When a deeper part has no match, the deepest
        /// matched ancestor is returned. Null comes back only when the first part has no match at
        /// this level. Names compare with ==, so case matters.
        /// </summary>
        public static TreeViewItemShortNew FindItemInTreeByPath(string path, IEnumerable<TreeViewItemShortNew> itemsList)
        {
            var pathParts = path.Split(new[] { '\\' }, 2);

            var foundItem = itemsList.FirstOrDefault(item => item.Name == pathParts[0]);

            if (foundItem != null && foundItem.Children != null && pathParts.Length == 2)
            {
                return FindItemInTreeByPath(pathParts[1], foundItem.Children) ?? foundItem;
            }

            return foundItem;
        }

        /// <summary>
        /// Flattens the tree into file rows only. A file item is added without looking beneath it,
        /// while any other item contributes just the files found under its Children. The same item
        /// instances are shared with the tree.
        /// </summary>
        public static DispatchedObservableCollection<TreeViewItemShortNew> GetFileListViewItemsFromTree(IEnumerable<TreeViewItemShortNew> items)
        {
            var result = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var item in items)
            {
                if (item.DiffFileNode.ItemType == TNode.NodeType.File)
                {
                    result.Add(item);
                }
                else
                {
                    if (item.Children != null)
                    {
                        result.AddRange(GetFileListViewItemsFromTree(item.Children));                       
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each directory becomes one root item with a null parent. filesFilter, when given, is
        /// handed to the item constructor.
        /// </summary>
        public static DispatchedObservableCollection<TreeViewItemShortNew> GetFileTreeViewItemsFromModel(IEnumerable<TDirectory> dirs, Predicate<TFile> filesFilter = null)
        {
            var result = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var dir in dirs)
            {
                result.Add(new TreeViewItemShortNew(dir, null, filesFilter));
            }

            return result;
        }

        /// <summary>
        /// Recurses up to the root first and then resolves containers back down, because a nested
        /// item's container can only be found through its parent container's generator. Null comes
        /// back when a container on the path is not generated, as in a collapsed branch. The result
        /// is the item's container when enabled, otherwise the nearest enabled ancestor's, falling
        /// back to the root container.
        /// </summary>
        public static TreeViewItem GetNearestEnabledContainerFromItem(TreeView tree, TreeViewItemShortNew item)
        {
            if (item == null)
            {
                return null;
            }
            if (item.Parent == null)
            {
                return tree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            }
            var parent = GetNearestEnabledContainerFromItem(tree, item.Parent);
            if (parent == null)
            {
                return null;
            }
            // If the parent's data no longer lists the item as a child, the parent container is
            // the closest one that can stand for it.
            var parentItem = parent.Header as TreeViewItemShortNew;
            if (parentItem != null && !parentItem.Children.Contains(item))
            {
                return parent;
            }
            var result = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (result == null)
            {
                return null;
            }
            return result.IsEnabled ? result : parent;
        }
        /// <summary>
        /// Same flattening as the file list, keeping registry value rows and descending through
        /// every other item.
        /// </summary>
        public static DispatchedObservableCollection<TreeViewItemShortNew> GetRegistryListViewItemsFromModel(IEnumerable<TreeViewItemShortNew> items)
        {
            var result = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var item in items)
            {
                if (item.DiffFileNode.ItemType == TNode.NodeType.RegistryValue)
                {
                    result.Add(item);
                }
                else
                {
                    if (item.Children != null)
                    {
                        result.AddRange(GetRegistryListViewItemsFromModel(item.Children));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each registry key becomes one root item with no parent and no filter.
        /// </summary>
        public static DispatchedObservableCollection<TreeViewItemShortNew> GetRegistryTreeViewItemsFromModel(IEnumerable<TRegKey> keys)
        {
            var result = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var key in keys)
            {
                result.Add(new TreeViewItemShortNew(key, null, null));
            }

            return result;
        }

        /// <summary>
        /// Marks the items one side of the editor shows, created, modified or deleted ones that the
        /// project includes (IsVisibleIncl) or excludes (IsVisibleExcl). Each side keeps its own
        /// items, so an export takes the side its item is shown on.
        /// </summary>
        public static void SetVisibleItems(IEnumerable<TreeViewItemShortNew> items, bool isInclude)
        {
            foreach (var item in items)
            {
                // Only the items passed in are called here. Any reach into their children happens
                // inside TreeViewItemShortNewVisible.
                item.TreeViewItemShortNewVisible(true, true, true, isInclude);
            }
        }

        /// <summary>
        /// Sets the same flag on the key, on every value directly under it, and recursively on each
        /// subkey. A null SubKeys ends the recursion at that key.
        /// </summary>
        public static void InclExclForKeyAndAllSubKeys(TRegKey key, bool incl)
        {
            key.IsIncluded = incl;
            foreach (var val in key.Values)
            {
                val.IsIncluded = incl;
            }

            if (key.SubKeys == null)
            {
                return;
            }

            foreach (var subKey in key.SubKeys)
            {
                InclExclForKeyAndAllSubKeys(subKey, incl);
            }
        }

        /// <summary>
        /// Opens Explorer or Regedit at the node's location. Explorer needs a path that exists, so
        /// a missing folder or file climbs ParentDirectory until one exists on disk. Explorer opens
        /// with no argument when no such folder is found.
        /// </summary>
        public static void JumpTo(TNode node)
        {
            Process jumpToProcess = new Process();

            switch (node.ItemType)
            {
                case TNode.NodeType.Directory:
                    TDirectory directory = node as TDirectory;

                    if (directory == null)
                    {
                        break;
                    }

                    while (directory != null && !ZlpIOHelper.DirectoryExists(directory.FullPath))
                    {
                        directory = directory.ParentDirectory;
                    }

                    if (directory != null)
                    {
                        jumpToProcess.StartInfo.FileName = "explorer.exe";
                        jumpToProcess.StartInfo.Arguments = directory.FullPath;
                    }
                    else
                    {
                        jumpToProcess.StartInfo.FileName = "explorer.exe";
                        jumpToProcess.StartInfo.Arguments = string.Empty;
                    }

                    break;
                case TNode.NodeType.File:
                    TFile file = node as TFile;

                    if (file == null)
                    {
                        break;
                    }

                    if (ZlpIOHelper.FileExists(file.FullPath))
                    {
                        jumpToProcess.StartInfo.FileName = "explorer.exe";
                        // Explorer's /select switch opens the containing folder with this file
                        // highlighted.
                        jumpToProcess.StartInfo.Arguments = "/select,"
                                                            + ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.FullPath)
                                                            + "\\" + ZlpPathHelper.GetFileNameFromFilePath(file.FullPath);
                    }
                    else
                    {
                        TDirectory parentDirectory = file.ParentDirectory;

                        while (parentDirectory != null && !ZlpIOHelper.DirectoryExists(parentDirectory.FullPath))
                        {
                            parentDirectory = parentDirectory.ParentDirectory;
                        }

                        if (parentDirectory != null)
                        {
                            jumpToProcess.StartInfo.FileName = "explorer.exe";
                            jumpToProcess.StartInfo.Arguments = parentDirectory.FullPath;
                        }
                        else
                        {
                            jumpToProcess.StartInfo.FileName = "explorer.exe";
                            jumpToProcess.StartInfo.Arguments = string.Empty;
                        }
                    }

                    break;

                case TNode.NodeType.RegistryKey:
                case TNode.NodeType.RegistryValue:

                    // Regedit takes no path argument, so its stored last-opened key is set under
                    // HKCU before it starts. A value points to its parent key, since only keys can
                    // be opened.
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Applets\Regedit",
                        "Lastkey",
                        (node.ItemType == TNode.NodeType.RegistryValue) ? (node as TRegValue).ParentKey.FullPath : (node as TRegKey).FullPath,
                        RegistryValueKind.String);

                    // Flushing pushes the new Lastkey value out before regedit starts and reads
                    // it.
                    Registry.CurrentUser.Flush();
                    jumpToProcess.StartInfo.FileName = "regedit.exe";

                    break;
            }

            // Node types not handled above leave FileName empty, so nothing is started. Close
            // releases the Process object in either case without ending a started process.
            if (!string.IsNullOrEmpty(jumpToProcess.StartInfo.FileName))
            {
                jumpToProcess.Start();
            }

            jumpToProcess.Close();
        }
    }
}
