/*
 * Ensures a new project's folder (the package folder combined with the package name) exists, and
 * returns false instead of throwing when it can't be made.
 */
using System;
using BusinessLayer.Configurations;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The folder of a new project (PackageFolder\name), where its .mgp and captured files go.
    /// </summary>
    public static class CreateProjectFolderHelper
    {
        public static bool CreateFolderForPackage(string packageName)
        {
            var folder = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, packageName);
            try
            {
                // A folder that already exists counts as success, so repeated calls with one name
                // all return true.
                if (!ZlpIOHelper.DirectoryExists(folder))
                {
                    ZlpIOHelper.CreateDirectory(folder);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged with the folder, not rethrown.
                Logger.Log(LogLevel.Error, ex, "Can't create the project folder " + folder);
                return false;
            }
        }
    }
}
