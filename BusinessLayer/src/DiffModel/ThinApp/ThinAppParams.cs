/*
 * Carries the ThinApp build settings of a capture as attributes of one thinAppParams element,
 * together with its list of entry points. The list is created in the constructor and created again
 * by PostDeserialized if it is null after loading. Once PostDeserialized has run, readers of
 * EntryPointList can iterate it without a null check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.ThinAppDiffParser;
using BusinessLayer.Utils.Interfaces;

namespace BusinessLayer.DiffModel.ThinApp
{
    /// <summary>
    /// The ThinApp settings of a capture (the Package.ini build options and the entry points).
    /// </summary>
    [XmlRoot("thinAppParams")]
    public class ThinAppParams : IPostDeserialize
    {
        public ThinAppParams()
        {
            EntryPointList = new List<EntryPointModel>();
        }

        /// <summary>
        /// This is a wrapped list: the entries sit under one entryPoints element, each as an
        /// entryPoint.
        /// </summary>
        [XmlArray("entryPoints"), XmlArrayItem("entryPoint")]
        public List<EntryPointModel> EntryPointList { get; set; }

        [XmlAttribute("inventoryName")]
        public string InventoryName { get; set; }

        [XmlAttribute("sandboxName")]
        public string SandboxName { get; set; }

        [XmlAttribute("sandboxPath")]
        public string SandboxPath { get; set; }

        /// <summary>
        /// A missing attribute leaves the default 0, which is None for compression and Merged for
        /// isolation.
        /// </summary>
        [XmlAttribute("compression")]
        public CompressionState CompressionType { get; set; }

        [XmlAttribute("isolation")]
        public IsolationMode FileSystemIsolationMode { get; set; }

        [XmlAttribute("wow64")]
        public bool IsWow64 { get; set; }

        [XmlAttribute("altArchitectureShortcut")]
        public bool IsAltArchitectureShortcut { get; set; }

        [XmlAttribute("loadDotNetFromSystem")]
        public bool IsLoadDotNetFromSystem { get; set; }

        [XmlAttribute("useDatFile")]
        public bool IsUseDatFile { get; set; }

        [XmlAttribute("datFileName")]
        public string DatFileName { get; set; }

        [XmlAttribute("generateMsi")]
        public bool IsGenerateMsi { get; set; }

        [XmlAttribute("msiFileName")]
        public string MsiFileName { get; set; }

        [XmlAttribute("msiUpgradeCode")]
        public string MsiUpgradeCode { get; set; }

        /// <summary>
        /// Restores the non-null rule for EntryPointList after loading. An existing list, even an
        /// empty one, is kept as it is.
        /// </summary>
        public void PostDeserialized()
        {
            if (EntryPointList == null)
            {
                EntryPointList = new List<EntryPointModel>();
            }
        }
    }

    /// <summary>
    /// A program of the package that ThinApp makes a launcher (entry point) for: an executable or
    /// a shortcut with its arguments and working folder.
    /// </summary>
    public class EntryPointModel
    {
        /// <summary>
        /// The name, source, working folder and arguments are free text with no checks here; a
        /// missing attribute leaves null.
        /// </summary>
        [XmlAttribute("name")]
        public string EntryPointName { get; set; }

        [XmlAttribute("source")]
        public string EntryPointSource { get; set; }

        [XmlAttribute("workingDirectory")]
        public string EntryPointWorkingDirectory { get; set; }

        [XmlAttribute("arguments")]
        public string ShortcutCommandLineArgs { get; set; }

        [XmlAttribute("type")]
        public EntryPointTypes EntryPointType { get; set; }

        /// <summary>
        /// Each entry point carries its own flags, and nothing in this class limits how many
        /// entries have them set.
        /// </summary>
        [XmlAttribute("selected")]
        public bool IsSelectedEntryPoint { get; set; }

        [XmlAttribute("primaryDataContainer")]
        public bool IsPrimaryDataContainer { get; set; }
    }
}
