// Plain stand-in for the VMware ThinApp build tools (a host program that can't be had here):
//   vregtool "<bin>\Package.ro.tvr" ImportDir "<project>"   imports the project's registry text files into the .tvr
//   vftool   "<bin>\Package.ro.tvr" ImportDir "<project>"   imports the project's folders into the .tvr
//   tlink    "<project>\Package.ini" -OutDir "<bin>"        writes one file per enabled entry point of Package.ini
// The .tvr here is a text listing, and an entry point file holds its Package.ini section (the data
// container also holds the .tvr); no real ThinApp package is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ThinAppTools
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            try
            {
                if (tool == "tlink" && args.Length == 3 && args[1].Equals("-OutDir", StringComparison.OrdinalIgnoreCase))
                {
                    Link(args[0], args[2]);
                    return 0;
                }
                if (tool != "tlink" && args.Length == 3 && args[1].Equals("ImportDir", StringComparison.OrdinalIgnoreCase))
                {
                    if (tool == "vftool")
                    {
                        ImportFolders(args[0], args[2]);
                    }
                    else
                    {
                        ImportRegistry(args[0], args[2]);
                    }
                    return 0;
                }
                Console.Error.WriteLine(tool == "tlink"
                    ? "usage: tlink <Package.ini> -OutDir <folder>"
                    : $"usage: {tool} <file.tvr> ImportDir <project folder>");
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void ImportRegistry(string tvrPath, string projectDir)
        {
            var files = Directory.GetFiles(projectDir, "HKEY_*.txt");
            using (var tvr = new StreamWriter(tvrPath, true))
            {
                foreach (var file in files)
                {
                    tvr.WriteLine($"[registry {Path.GetFileNameWithoutExtension(file)}]");
                    tvr.WriteLine(File.ReadAllText(file).Trim());
                }
            }
            Console.WriteLine($"Imported {files.Length} registry file(s) into {tvrPath}");
        }

        private static void ImportFolders(string tvrPath, string projectDir)
        {
            var root = Path.GetFullPath(projectDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // the macro folders (%ProgramFilesDir%, ...) hold the package's files; the project's own files and bin do not
            var files = Directory.GetDirectories(root)
                .Where(d => Path.GetFileName(d).StartsWith("%"))
                .SelectMany(d => Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            using (var tvr = new StreamWriter(tvrPath, true))
            {
                tvr.WriteLine("[files]");
                foreach (var file in files)
                {
                    tvr.WriteLine($"{file.Substring(root.Length)} {new FileInfo(file).Length}");
                }
            }
            Console.WriteLine($"Imported {files.Count} file(s) into {tvrPath}");
        }

        private static void Link(string packageIni, string outDir)
        {
            var sections = ReadIni(packageIni);
            var projectDir = Path.GetDirectoryName(Path.GetFullPath(packageIni));
            Directory.CreateDirectory(outDir);
            foreach (var section in sections.Where(s => s.Value.ContainsKey("Source")))
            {
                if (section.Value.TryGetValue("Disabled", out var disabled) && disabled == "1")
                {
                    continue;
                }
                var lines = new List<string> { $"[{section.Key}]" };
                lines.AddRange(section.Value.Select(kv => $"{kv.Key}={kv.Value}"));
                if (section.Value.TryGetValue("ReadOnlyData", out var data))
                {
                    var tvrPath = Path.Combine(outDir, data);
                    lines.AddRange(File.Exists(tvrPath) ? File.ReadAllLines(tvrPath) : new string[0]);
                }
                File.WriteAllLines(Path.Combine(outDir, section.Key), lines);
                Console.WriteLine($"Built {section.Key}");
            }
            if (sections.TryGetValue("BuildOptions", out var options) && options.TryGetValue("MSIFilename", out var msi) && msi.Length > 0)
            {
                Console.WriteLine($"MSI {msi} is not made by this stand-in");
            }
        }

        private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2);
                    if (!sections.TryGetValue(name, out current))
                    {
                        sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                else if (current != null && line.Contains("=") && !line.StartsWith(";"))
                {
                    var i = line.IndexOf('=');
                    current[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return sections;
        }
    }
}
