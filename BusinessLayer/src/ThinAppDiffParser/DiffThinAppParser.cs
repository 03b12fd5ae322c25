/*
 * Converts a captured project model into the project data a builder consumes. ParseProject copies
 * the package options and entry points, then hands the drive tree to ParseFileSystem and the
 * registry roots to ParseRegistry. Both methods recurse and keep only items that are included and
 * not in the Removed state. Each kept registry value is rendered by ThinAppData, which relies on
 * Escape for text and Hex for numbers and binary data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.ThinAppBuilder.Project;
using VALVINEX.Common.ThinAppBuilder.Registry;

namespace BusinessLayer.ThinAppDiffParser
{
    /// <summary>
    /// Turns a capture into the data the ThinApp builder writes: the included files and folders,
    /// the included registry (as ThinApp's registry text: "  Value=name" and "  REG_SZ~text#00"
    /// lines), the entry points and the Package.ini options.
    /// </summary>
    public class DiffThinAppParser : IDiffThinAppParser
    {
        public ThinAppProjectData ParseProject(DiffFile project, BuildMsiParams msiParams)
        {
            // A project with no options gets a default options object instead of failing on a null
            // dereference.
            var parameters = project.ThinAppParams ?? new DiffModel.ThinApp.ThinAppParams();
            var data = new ThinAppProjectData
            {
                ThinAppParams = ParsethinAppParams(parameters, project.Is64Bit),
                MsiBuildOptions = parameters.IsGenerateMsi ? msiParams : null,
                DatFileName = parameters.DatFileName,
                IsUseDatFile = parameters.IsUseDatFile,
                EntryPointListItems = parameters.EntryPointList.Select(entryPoint => new EntryPointItem
                {
                    EntryPointName = entryPoint.EntryPointName,
                    EntryPointSource = entryPoint.EntryPointSource,
                    EntryPointWorkingDirectory = entryPoint.EntryPointWorkingDirectory,
                    ShortcutCommandLineArgs = entryPoint.ShortcutCommandLineArgs,
                    IsShortcut = entryPoint.EntryPointType == EntryPointTypes.Shortcut,
                    IsSelected = entryPoint.IsSelectedEntryPoint,
                    IsPrimaryDataContainer = entryPoint.IsPrimaryDataContainer
                }).ToList()
            };

            // A missing drive list leaves Filesystem as the initializer left it.
            if (project.LocalDrives != null)
            {
                data.Filesystem = ParseFileSystem(data.Filesystem, project.LocalDrives.Drives);
            }
            // Likewise, with no registry the Registry member is left untouched.
            if (project.Registry != null)
            {
                data.Registry = ParseRegistry(data.Registry, project.Registry.RootKeys);
            }
            return data;
        }

        /// <summary>
        /// Adds each included folder that isn't removed, with its included files, below fs.
        /// </summary>
        public ProjectDataFilesystem ParseFileSystem(ProjectDataFilesystem fs, List<TDirectory> dirs)
        {
            // A folder that is excluded or removed is skipped with its whole subtree, since
            // recursion only enters folders that pass this filter, even if deeper items are marked
            // included.
            foreach (var dir in dirs.Where(dir => dir.IsIncluded && dir.State != State.Removed))
            {
                var folder = new ProjectDataFilesystem { Path = dir.FullPath };
                // Files become leaf nodes holding only their full path; they are filtered by the
                // same included and not-removed rule.
                folder.Files.AddRange(dir.Files.Where(file => file.IsIncluded && file.State != State.Removed)
                                          .Select(file => new ProjectDataFilesystem { Path = file.FullPath }));
                // The child tree is filled before the folder is attached, so the parent receives a
                // complete subtree.
                ParseFileSystem(folder, dir.SubDirectories);
                fs.Folders.Add(folder);
            }
            return fs;
        }

        /// <summary>
        /// Adds each included key that isn't removed, with its included values, below registry.
        /// </summary>
        public ProjectDataRegistry ParseRegistry(ProjectDataRegistry registry, List<TRegKey> keys)
        {
            // Same pruning as for folders: a dropped key takes all of its subkeys and values with
            // it.
            foreach (var key in keys.Where(key => key.IsIncluded && key.State != State.Removed))
            {
                var item = new ProjectDataRegistry { Item = key.Name };
                foreach (var value in key.Values.Where(value => value.IsIncluded && value.State != State.Removed))
                {
                    item.Values.Add(new RegValue
                    {
                        Name = "  Value=" + (value.Name == "@" ? string.Empty : value.Name),
                        Type = (RegistryItemType)(int)value.RegType,
                        FullPath = key.FullPath,
                        Value = "  " + value.RegType + ThinAppData(value)
                    });
                }
                ParseRegistry(item, key.SubKeys);
                registry.SubKeys.Add(item);
            }
            return registry;
        }

        /// <summary>
        /// Isolation and compression modes are mapped by integer value. The processor architecture
        /// is the Amd64 constant for 64-bit captures and 0 otherwise.
        /// </summary>
        public VALVINEX.Common.ThinAppBuilder.Project.ThinAppParams ParsethinAppParams(DiffModel.ThinApp.ThinAppParams Tparams, bool is64Bit)
        {
            return new VALVINEX.Common.ThinAppBuilder.Project.ThinAppParams
            {
                DirectoryIsolation = (IsolationMode)(int)Tparams.FileSystemIsolationMode,
                CompressionType = (CompressionState)(int)Tparams.CompressionType,
                InventoryName = Tparams.InventoryName,
                SandboxName = Tparams.SandboxName,
                SandboxPath = Tparams.SandboxPath,
                IsWow64 = Tparams.IsWow64,
                IsAltArchitectureShortcut = Tparams.IsAltArchitectureShortcut,
                IsLoadDotNetFromSystem = Tparams.IsLoadDotNetFromSystem,
                CaptureProcessorArchitecture = is64Bit ? VALVINEX.Common.ThinAppBuilder.Project.ThinAppParams.ProcessorArchitectureAmd64 : 0
            };
        }

        /// <summary>
        /// Text types as "~text#00" ('#' and control characters as #xx, each string of a multi
        /// string ended by #00), numbers and binary data as "=#xx#xx..." (little-endian bytes).
        /// </summary>
        private static string ThinAppData(TRegValue value)
        {
            // Null text is read as empty, so a null REG_SZ gives "~#00" and a null DWORD gives 0.
            var text = value.Text ?? string.Empty;
            switch (value.RegType)
            {
                case RegistryDataType.REG_SZ:
                case RegistryDataType.REG_EXPAND_SZ:
                    return "~" + Escape(text) + "#00";
                case RegistryDataType.REG_MULTI_SZ:
                    // Parts are split on "[~]" and the escaped brackets are restored before
                    // escaping. Each part is ended by #00 and one more #00 closes the list:
                    // "a[~]b" gives "~a#00b#00#00", and empty text gives "~#00#00".
                    return "~" + string.Concat(text.Split(new[] { "[~]" }, StringSplitOptions.None).Select(part => Escape(part.Replace(@"[\[]", "[").Replace(@"[\]]", "]")) + "#00")) + "#00";
                case RegistryDataType.REG_DWORD:
                    ulong dword;
                    // Text that does not parse as an unsigned number, such as "-1", gives 0. On a
                    // little-endian machine "1" becomes "=#01#00#00#00".
                    return "=" + Hex(BitConverter.GetBytes((uint)(ulong.TryParse(text, out dword) ? dword : 0)));
                case RegistryDataType.REG_QWORD:
                    ulong qword;
                    // Same as DWORD but with all eight bytes kept.
                    return "=" + Hex(BitConverter.GetBytes(ulong.TryParse(text, out qword) ? qword : 0));
                default:
                    byte[] bytes;
                    try
                    {
                        // Any text that is valid base64 is decoded: "AQI=" gives "=#01#02", and
                        // empty text gives just "=".
                        bytes = Convert.FromBase64String(text);
                    }
                    catch (FormatException)
                    {
                        // Text that is not base64 is taken as its UTF-16 little-endian bytes, two
                        // per character.
                        bytes = Encoding.Unicode.GetBytes(text);
                    }
                    return "=" + Hex(bytes);
            }
        }

        private static string Escape(string text)
        {
            var result = new StringBuilder();
            foreach (var c in text)
            {
                // Only '#' and characters below space are escaped, as '#' plus two lowercase hex
                // digits: '#' gives "#23" and a tab gives "#09". All other characters, non-ASCII
                // ones included, pass through unchanged.
                if (c == '#' || c < ' ')
                {
                    result.Append('#').Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        private static string Hex(IEnumerable<byte> bytes)
        {
            // Each byte becomes "#" and two lowercase hex digits, so 255 gives "#ff", and an empty
            // sequence gives an empty string.
            return string.Concat(bytes.Select(b => "#" + b.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}
