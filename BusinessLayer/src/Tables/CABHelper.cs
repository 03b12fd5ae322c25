using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using BusinessLayer.Utils.CabManager;
using DataLayer;
using ZetaLongPaths;

namespace BusinessLayer.Tables
{
    /// <summary>
    /// Puts the files of the package being built beside it: packed into cabinets, or copied
    /// loose under their source folders. Everything goes to the folder of the output package,
    /// where the Media rows look for it.
    /// </summary>
    internal static class CABHelper
    {
        public static string LastExceptionText { get; private set; }

        public static string CreatePackagePath()
        {
            var path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.MsiFileName);
            if (!ZlpIOHelper.DirectoryExists(path))
                ZlpIOHelper.CreateDirectory(path);
            return path;
        }

        public static void WaitAllCabsReady()
        {
            DB.Media.WaitCabsReady();
        }

        private static IEnumerable<FileSystem.FileRecord> NewFiles()
        {
            return DB.File.Values.Where(row => row.PersistAction == RecordAction.Add || row.PersistAction == RecordAction.Update).OrderBy(row => row.Sequence);
        }

        /// <summary>
        /// Packs the new files in sequence order (the extracted merge module files after them)
        /// into cabinets numbered from diskId, and hands their descriptions to onCabsMade.
        /// </summary>
        public static bool MakeFewCabs(int diskId, Action<IEnumerable<CabinetData>> onCabsMade)
        {
            try
            {
                var files = NewFiles().Where(row => !row.IsNotInCab).Select(row => new FInfo { KeyName = row.File.ToString(), ImportedFilePath = row.CpPath ?? row.SetPath, Sequence = row.Sequence }).ToList();
                var last = files.Count > 0 ? files.Max(file => file.Sequence) : 0;
                files.AddRange(MsmApply.SelectedMsmItems.ExtractedFiles.Select(file => new FInfo { KeyName = file.Key, ImportedFilePath = ZlpPathHelper.Combine(GeneralConfiguration.TempMsmExtractFolder, file.Key), Sequence = last + file.Value }));
                if (files.Count == 0)
                    return true;
                var manager = new CabManagerViaApi(files, CreatePackagePath(), "Data" + diskId + "_{0}.cab",
                    (int)Math.Min(GeneralConfiguration.CabMaxSize, int.MaxValue), GeneralConfiguration.CabMaxFilesCount > 0 ? GeneralConfiguration.CabMaxFilesCount : int.MaxValue);
                onCabsMade(manager.MakeCabinets(null, diskId).Select(cab => new CabinetData(cab.CabFileName, cab.LastSequence, cab.DiskId)).ToList());
                return true;
            }
            catch (Exception ex)
            {
                LastExceptionText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies each new file to its source folder under the package folder, e.g.
        /// "ProgramFilesFolder\App\app.exe".
        /// </summary>
        public static void CreateFilesAndFolders()
        {
            var packagePath = CreatePackagePath();
            foreach (var row in NewFiles())
            {
                var folder = ZlpPathHelper.Combine(packagePath, DB.Directory.GetDirectoryIdPath(DB.Component[row.Component_].Directory));
                if (!ZlpIOHelper.DirectoryExists(folder))
                    ZlpIOHelper.CreateDirectory(folder);
                ZlpIOHelper.CopyFile(row.CpPath ?? row.SetPath, ZlpPathHelper.Combine(folder, row.FileName.PathName), true);
            }
        }
    }
}
