/*
 * Returns the icon folder that sits beside the current diff file, creating it the first time it is
 * needed.
 */
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.TreeProcessing;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.Helpers
{
    internal static class ShortcutsHelper
    {
        public static string CreateICOFilesFolder()
        {
            string fileConfigPath = GeneralConfiguration.DiffFileLocation;
            // Example: a diff file at folder/setup.xml gives folder/setup_icons; all path work
            // goes through the ZetaLongPaths helpers.
            string icoDirName = ZlpPathHelper.GetFileNameWithoutExtension(fileConfigPath) + "_icons";
            icoDirName = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(fileConfigPath), icoDirName);
            // An existing folder is reused, so repeated calls return the same path without error.
            if (!ZlpIOHelper.DirectoryExists(icoDirName))
            {
                ZlpIOHelper.CreateDirectory(icoDirName);
            }
            return icoDirName;
        }
    }
}
