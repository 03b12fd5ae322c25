using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots.Snapshots.Helpers;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
  /// <summary>
  /// Snapshot tool running the external snapshot program (SsMake.exe beside the program, or the
  /// "path" of its settings node): it snapshots the selected drives and registry roots into the
  /// snapshot file (snapshot&lt;id&gt;.mgsn in the snapshot folder, or the .mgsn file given) and
  /// compares two snapshots into ssdiff.xml.
  /// </summary>
  public class SsMakeExternalSnapshotTool : ISnapshotTool, IConfigurationNode
  {
    private const string DiffFileName = "ssdiff.xml";
    private string toolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SsMake.exe");

    public bool IsEnvVarsSnapshotExternal { get { return false; } }

    public bool IsLoaclFilesSnapshotExternal { get { return true; } }

    public bool IsNetworkAdaptersSnapshotExternal { get { return false; } }

    public bool IsNetworkFilesSnapshotExternal { get { return false; } }

    public bool IsPermissionSnapshotExternal { get { return true; } }

    public bool IsPrintersSnapshotExternal { get { return false; } }

    public bool IsRegistrySnaphotExternal { get { return true; } }

    public bool IsServicesSnapshotExternal { get { return false; } }

    public ToolMonitor Monitor { get; private set; }

    public string NodeName { get { return "SsSnapshotTool"; } }

    public string ErrorKey { get { return "SNAP_SNAPSHOTTING_MODE_ERROR"; } }

    public void CleanUp(string snapshotDirPath, int snapshotId)
    {
      string file = SnapshotMaker.SnapshotFile(snapshotDirPath, snapshotId);
      if (File.Exists(file))
        File.Delete(file);
    }

    public bool Compare(string snapshotDirPath, string snapshotDirPath2 = null)
    {
      return Run(null, "compare", SnapshotMaker.SnapshotFile(snapshotDirPath, 1), SnapshotMaker.SnapshotFile(snapshotDirPath2 ?? snapshotDirPath, 2),
        Path.Combine(SnapshotMaker.Folder(snapshotDirPath), DiffFileName)) == 0;
    }

    public void Configure(XElement toolConfigNode)
    {
      toolPath = (string)toolConfigNode.Attribute("path") ?? toolPath;
    }

    /// <summary>
    /// Snapshots the selected drives and registry roots; false when the program fails or the
    /// snapshot is cancelled.
    /// </summary>
    public bool CreateMultiSnapshot(string snapshotDirPath, int snapshotId, bool copyFiles, SnapshotSemaphor semaphor)
    {
      var roots = SnapshotConfiguration.LocalDrives.Concat(SnapshotConfiguration.RegistryRoots).Where(item => item.IsSelected).ToList();
      var items = roots.Concat(new[] { SnapshotConfiguration.PermissionsSnapshot }.Where(item => item.IsSelected)).ToList();
      items.ForEach(item => item.State = SnapshotConfiguration.ScanState.Running);
      // Not snapshotted: the snapshots' own folders, and the relative exclusions on every drive
      var excluded = SnapshotHelper.AbsExclList.Concat(new[] { SnapshotMaker.Folder(snapshotDirPath) })
        .Concat(SnapshotConfiguration.LocalDrives.Where(item => item.IsSelected).SelectMany(drive => Exclusions.RelativeExclList.Select(folder => drive.Name.TrimEnd('\\') + folder)));
      int exitCode = Run(semaphor, new[] { "snapshot", SnapshotMaker.SnapshotFile(snapshotDirPath, snapshotId), copyFiles ? "1" : "0" }
        .Concat(excluded.SelectMany(folder => new[] { "-x", folder })).Concat(roots.Select(item => item.Name)).ToArray());
      items.ForEach(item => item.State = exitCode == 0 ? SnapshotConfiguration.ScanState.Done : SnapshotConfiguration.ScanState.Aborted);
      return exitCode == 0;
    }

    public bool IsSnapshotCreated(string snapshotDirPath, int snapshotId)
    {
      return File.Exists(SnapshotMaker.SnapshotFile(snapshotDirPath, snapshotId));
    }

    /// <summary>
    /// Replaces diffSummary with the program's diff, keeping the summary's root name, attributes,
    /// declaration and the categories the program doesn't take; then deletes the diff file.
    /// </summary>
    public void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath)
    {
      string diffPath = Path.Combine(SnapshotMaker.Folder(snapshotDirPath), DiffFileName);
      if (!File.Exists(diffPath))
        throw new FileNotFoundException(Messages.GetText("EXTERNALDIFF_NOTFOUND"));
      XDocument xml;
      using (var xmlReader = new XmlTextReader(diffPath) { XmlResolver = null })
      {
        xml = XDocument.Load(xmlReader, LoadOptions.None);
      }
      if (xml.Root == null || diffSummary.Root == null) return;
      xml.Root.RemoveAttributes();
      xml.Root.Name = diffSummary.Root.Name;
      xml.Root.Add(diffSummary.Root.Attributes());
      foreach (string name in new[] { "mappedNetworkDrives", "networkConnectionsAndAdapters", "env_vars", "printers", "services" })
        AddElement(diffSummary, xml, name);
      xml.Declaration = diffSummary.Declaration;
      diffSummary = xml;
      File.Delete(diffPath);
    }

    /// <summary>Stops a running snapshot program</summary>
    public void Reset()
    {
      var monitor = Monitor;
      if (monitor != null && monitor.IsRunning)
        monitor.Process.Kill();
    }

    /// <summary>Copies the element of that name from the summary into the diff, in place of the diff's own</summary>
    public static void AddElement(XDocument diffSummary, XDocument xml, string name)
    {
      XElement element = diffSummary.Root == null ? null : diffSummary.Root.Element(name);
      if (element == null || xml.Root == null) return;
      xml.Root.Elements(name).Remove();
      xml.Root.Add(new XElement(element));
    }

    /// <summary>Runs the program and waits for it; -1 when cancelled</summary>
    private int Run(SnapshotSemaphor semaphor, params string[] args)
    {
      // A closing backslash is doubled so that it doesn't escape the quote
      var info = new ProcessStartInfo(toolPath, string.Join(" ", args.Select(arg => "\"" + (arg.EndsWith("\\") ? arg + "\\" : arg) + "\"")))
      {
        UseShellExecute = false,
        CreateNoWindow = true
      };
      Monitor = new ToolMonitor(Process.Start(info));
      try
      {
        return Monitor.WaitForExit(semaphor) ? Monitor.Process.ExitCode : -1;
      }
      finally
      {
        Monitor.Process.Dispose();
        Monitor = null;
      }
    }
  }
}
