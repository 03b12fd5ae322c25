using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// Provides method for writing logs during tailoring.
    /// </summary>
    internal static class LogWriterHelper
    {
        /// <summary>
        /// Writes all initial MSI paackage data to files.
        /// </summary>
        /// <param name="package"><see cref="MsiPackage"/> data to be written.</param>
        /// <param name="msiFilePath">Path to the MSI fiel to be used to name file to write logs to.</param>
        public static void WriteInitialData(MsiPackage package, string msiFilePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (msiFilePath == null)
            {
                throw new ArgumentNullException("msiFilePath");
            }

            // The package path must exist, because it is also where the dump files are written.
            if (!File.Exists(msiFilePath))
            {
                throw new ArgumentException();
            }

            // The number prefixes keep before and after dumps of the same kind side by side when
            // the files are sorted.
            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_1_Properies_Before_Install.txt"),
                package.GetProperties());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_2_RuntimeProperies_Before_Install.txt"),
                package.GetRuntimeProperties());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_3_Feature_Before_Install.txt"),
                package.GetFeatures());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_4_Directoties_Before_Install.txt"),
                package.GetDirectories());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_5_Tables_Before_Install.txt"),
                package.GetTables());

            // The UI sequence dump is written only before the install, because the after-install
            // dump has no such file.
            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_6_UISequence_Before_Install.txt"),
                package.GetUiSequence());
        }

        /// <summary>
        /// Writes data leaving <see cref="MsiPackage"/> after CostFinalise.
        /// </summary>
        /// <param name="package"><see cref="MsiPackage"/> to be logged.</param>
        /// <param name="msiFilePath">Path to the MSI fiel to be used to name file to write logs to.</param>
        /// <param name="properties">Runtime properties after CostFinalise action.</param>
        public static void WriteAfterAfterCostFinaliseProperties(
            MsiPackage package,
            string msiFilePath,
            IEnumerable<object> properties)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (msiFilePath == null)
            {
                throw new ArgumentNullException("msiFilePath");
            }

            if (!File.Exists(msiFilePath))
            {
                throw new ArgumentException();
            }

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_2_RuntimeProperies_CostFinalise_Install.txt"),
                properties);
        }

        /// <summary>
        /// Writes all <see cref="MsiPackage"/> data after install.
        /// </summary>
        /// <param name="package"><see cref="MsiPackage"/> data to be written.</param>
        /// <param name="msiFilePath">Path to the MSI fiel to be used to name file to write logs to.</param>
        public static void WriteAfterInstallData(MsiPackage package, string msiFilePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (msiFilePath == null)
            {
                throw new ArgumentNullException("msiFilePath");
            }

            if (!File.Exists(msiFilePath))
            {
                throw new ArgumentException();
            }

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_1_Properies_After_Install.txt"),
                package.GetProperties());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_2_RuntimeProperies_After_Install.txt"),
                package.GetRuntimeProperties());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_3_Feature_After_Install.txt"),
                package.GetFeatures());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_4_Directoties_After_Install.txt"),
                package.GetDirectories());

            WriteItemsToFile(
                Path.Combine(
                    Path.GetDirectoryName(msiFilePath),
                    Path.GetFileNameWithoutExtension(msiFilePath) + "_5_Tables_After_Install.txt"),
                package.GetTables());
        }

        /// <summary>
        /// Writes and <see cref="IEnumerable{T}"/> of elements to a file, specified by <paramref name="targetFilePath"/>.
        /// </summary>
        /// <param name="targetFilePath">File path to write data to.</param>
        /// <param name="items"><see cref="IEnumerable{T}"/> to be written.</param>
        private static void WriteItemsToFile(string targetFilePath, IEnumerable<object> items)
        {
            // The old file is deleted first because FileMode.CreateNew throws when the file
            // already exists.
            if (File.Exists(targetFilePath))
            {
                File.Delete(targetFilePath);
            }

            using (FileStream fileStream = new FileStream(targetFilePath, FileMode.CreateNew))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    // Each item is written with its ToString, one line per item.
                    items.ToList().ForEach(streamWriter.WriteLine);
                }
            }
        }
    }
}
