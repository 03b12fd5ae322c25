using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;

namespace BusinessLayer.Tables
{
    /// <summary>
    /// The merge modules chosen for the package being built.
    /// </summary>
    public static class MsmApply
    {
        public static SelectedMsms SelectedMsmItems { get; } = new SelectedMsms();
    }

    /// <summary>
    /// Drives the MsmApply program beside this assembly through its XML list: "-extract" unpacks
    /// the modules' files and lists them with their sequences, "-apply" merges the modules into a
    /// package.
    /// </summary>
    public class SelectedMsms
    {
        private const int Timeout = 30 * 60 * 1000;

        public List<string> Msms { get; } = new List<string>();

        /// <summary>
        /// File keys of the extracted module files, with their sequence inside their module.
        /// </summary>
        public List<KeyValuePair<string, int>> ExtractedFiles { get; } = new List<KeyValuePair<string, int>>();

        public int ExtractedFilesCount => ExtractedFiles.Count;

        public bool ExtractCAB()
        {
            ExtractedFiles.Clear();
            var result = Run("-extract", new XAttribute("extractpath", GeneralConfiguration.TempMsmExtractFolder));
            if (result == null)
                return false;
            ExtractedFiles.AddRange(result.Root.Elements("extracted").Elements("msm").Elements("file")
                .Select(file => new KeyValuePair<string, int>((string)file.Attribute("id"), (int)file.Attribute("seq"))));
            return !result.Root.Elements("hasError").Elements().Any();
        }

        public bool Apply(string feature, string msi)
        {
            var result = Run("-apply", new XAttribute("feature", feature), new XAttribute("msi", msi));
            return result != null && !result.Root.Elements("errs").Elements().Any();
        }

        /// <summary>
        /// Writes the list, runs the program on it and reads back what it wrote; null when the
        /// program fails.
        /// </summary>
        private XDocument Run(string mode, params XAttribute[] attributes)
        {
            var listPath = Path.GetTempFileName();
            try
            {
                new XDocument(new XElement("msmApply", attributes, new XElement("msms", Msms.Select(msm => new XElement("msm", msm))))).Save(listPath);
                string output = string.Empty, errors = string.Empty;
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MsmApply.exe");
                if (!ExternalAppRunner.Run(exe, mode + " \"" + listPath + "\"", ref output, ref errors, Timeout))
                    return null;
                return XDocument.Load(listPath);
            }
            finally
            {
                File.Delete(listPath);
            }
        }
    }
}
