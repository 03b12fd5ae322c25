// VALVINEX.Common.CabCompressor: the cabinet builder the MSI media step uses. Its own library is
// absent; this version hands the compression to Debian's gcab program (mszip or stored).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VALVINEX.Common.CabCompressor
{
    public enum CompressionAlgorithm
    {
        none,
        mszip
    }

    /// <summary>
    /// A file to pack: Name is its name inside the cabinet (the File table key).
    /// </summary>
    public class CabFileInfo
    {
        public CabFileInfo(string name, string path, int sequence)
        {
            Name = name;
            Path = path;
            Sequence = sequence;
        }

        public string Name { get; private set; }

        public string Path { get; private set; }

        public int Sequence { get; private set; }
    }

    /// <summary>
    /// A cabinet made: its index (from 1), name, path and the sequence of its last file.
    /// </summary>
    public class CabInternalInfo
    {
        public int CabIndex { get; set; }
        public string Cab { get; set; }
        public string CabPath { get; set; }
        public int Seq { get; set; }
    }

    public class CabCompressorFasade
    {
        private readonly Action<string> reportCabCompleted;

        public CabCompressorFasade(Action<string> reportCabCompleted)
        {
            this.reportCabCompleted = reportCabCompleted;
        }

        /// <summary>
        /// Packs the files in the given order into cabinets in tempFolder. A new cabinet starts
        /// when the next file would pass maxCabinetSize bytes or maxFilesCount files; a fixed
        /// cabFileName gives one cabinet. Names come from cabNameTemplate ("{0}" takes the index,
        /// else the index is appended).
        /// </summary>
        public List<CabInternalInfo> CompressFiles(List<CabFileInfo> files, string tempFolder, long maxCabinetSize, string cabNameTemplate,
            string cabFileName, CompressionAlgorithm compression, Action<string> reportFileAdded, int maxFilesCount)
        {
            var groups = new List<List<CabFileInfo>>();
            long size = 0;
            foreach (var file in files)
            {
                var length = new FileInfo(file.Path).Length;
                if (groups.Count == 0 || (string.IsNullOrEmpty(cabFileName)
                    && (groups.Last().Count >= maxFilesCount || (maxCabinetSize > 0 && size + length > maxCabinetSize && groups.Last().Count > 0))))
                {
                    groups.Add(new List<CabFileInfo>());
                    size = 0;
                }
                groups.Last().Add(file);
                size += length;
            }

            var result = new List<CabInternalInfo>();
            for (var index = 1; index <= groups.Count; index++)
            {
                var name = !string.IsNullOrEmpty(cabFileName) ? cabFileName
                    : cabNameTemplate.Contains("{0}") ? string.Format(cabNameTemplate, index)
                    : cabNameTemplate + index + ".cab";
                var cabPath = Path.Combine(tempFolder, name);
                var staging = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(name) + "_files");
                Directory.CreateDirectory(staging);
                try
                {
                    var staged = new List<string>();
                    foreach (var file in groups[index - 1])
                    {
                        var target = Path.Combine(staging, file.Name);
                        File.Copy(file.Path, target, true);
                        staged.Add(target);
                        reportFileAdded?.Invoke(file.Name);
                    }
                    RunGcab((compression == CompressionAlgorithm.mszip ? "-c -z -n " : "-c -n ") + Quote(cabPath) + " " + string.Join(" ", staged.Select(Quote)));
                }
                finally
                {
                    Directory.Delete(staging, true);
                }

                result.Add(new CabInternalInfo { CabIndex = index, Cab = name, CabPath = cabPath, Seq = groups[index - 1].Last().Sequence });
                reportCabCompleted?.Invoke(name);
            }
            return result;
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static void RunGcab(string arguments)
        {
            var start = new ProcessStartInfo("gcab", arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("gcab failed: " + error);
                }
            }
        }
    }
}
