/*
 * Snapshot tool for monitoring mode, where the SystemMonitor singleton records changes between the
 * first and second snapshot. CreateMultiSnapshot starts the monitor on snapshot 1 and stops it on
 * snapshot 2, which writes monitoring.xml into the shared snapshot folder. Compare then copies
 * that file and moves the txt_files folder into the requested directory. MergeDiffFile loads
 * monitoring.xml from that directory and gives it the summary's root name, attributes and
 * declaration. It passes five named sections to AddElement, tags some file types, replaces the
 * summary with the result and deletes the file.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Snapshots;
using BusinessLayer.Utils;
using SystemMonitoring;
using SystemMonitoring.Common;
using ZetaLongPaths;

// ReSharper disable once CheckNamespace
namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
  public class MonitoringSnapshotTool : ISnapshotTool, IConfigurationNode
  {
    /// <summary>
    /// These answers are fixed: local files, permissions and registry report true, and the other
    /// five areas report false.
    /// </summary>
    public bool IsEnvVarsSnapshotExternal { get { return false; } }

    public bool IsLoaclFilesSnapshotExternal { get { return true; } }

    public bool IsNetworkAdaptersSnapshotExternal { get { return false; } }

    public bool IsNetworkFilesSnapshotExternal { get { return false; } }

    public bool IsPermissionSnapshotExternal { get { return true; } }

    public bool IsPrintersSnapshotExternal { get { return false; } }

    public bool IsRegistrySnaphotExternal { get { return true; } }

    public bool IsServicesSnapshotExternal { get { return false; } }

    public ToolMonitor Monitor { get { return null; } }

    public string NodeName { get { return "SsSnapshotTool"; } }
    

    public void CleanUp(string snapshotDirPath, int snapshotId)
    {
      //Not used - this method is used in the SsMake-based snapshotting only.
    }

    /// <summary>
    /// Returns true on every path; the copy and move run only when the target directory differs
    /// from the shared snapshot folder.
    /// </summary>
    public bool Compare(string snapshotDirPath, string snapshotDirPath2 = null)
    {
      // Compared in the recording's own folder: nothing to copy (a file can't be copied onto itself)
      if (string.Equals(ZlpPathHelper.GetFullPath(snapshotDirPath).TrimEnd('\\'), ZlpPathHelper.GetFullPath(SnapshotConfiguration.SnapShotFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        return true;
      // The copy overwrites, so repeated compares into the same directory leave only the latest
      // monitoring.xml.
      ZlpIOHelper.CopyFile(SnapshotConfiguration.SnapShotFolder + "\\monitoring.xml", snapshotDirPath + "\\monitoring.xml", true);

      string srcPath = System.IO.Path.Combine(SnapshotConfiguration.SnapShotFolder, "txt_files");
      string dstPath =System.IO.Path.Combine(snapshotDirPath, "txt_files");

      if (ZlpIOHelper.DirectoryExists(srcPath))
      {
        // Any existing destination is deleted and recreated before the move, so no text files from
        // an earlier compare remain in it.
        if (ZlpIOHelper.DirectoryExists(dstPath))
          ZlpIOHelper.DeleteDirectory(dstPath, true);

        ZlpIOHelper.CreateDirectory(dstPath);
        FileSystemHelper.MoveDirectory(srcPath, dstPath);
      }

      return true;
    }
  
    [Obsolete("We never really configure the tool")]
    public void Configure(XElement toolConfigNode)
    {
      return;
    }

    /// <summary>
    /// Only ids 1 and 2 drive the monitor, and any other id only updates the scan states. Every
    /// call marks the selected drives, registry roots and permissions as Done and returns true.
    /// </summary>
    public bool CreateMultiSnapshot(string snapshotDirPath, int snapshotId, bool copyFiles,
      SnapshotSemaphor semaphor)
    {
      // The folder must exist before the monitor starts, because Stop on snapshot 2 writes
      // monitoring.xml into it.
      if (snapshotId == 1)
      {
        // Ensure that the snapshots directory is in place.
        
        if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
          ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);  
        
        Singleton<SystemMonitor>.Instance.Start();
      }

      // Complete the diff file and save it to the snapshot folder.
      if(snapshotId ==2)
        Singleton<SystemMonitor>.Instance.Stop(SnapshotConfiguration.SnapShotFolder + "\\monitoring.xml");

      // Nothing is scanned in this mode, so the selected items are marked finished straight away.
      foreach (var item in SnapshotConfiguration.LocalDrives.Concat(SnapshotConfiguration.RegistryRoots)
        .Where(item => item.IsSelected))
      {
        item.State = SnapshotConfiguration.ScanState.Done;
      }

      if (SnapshotConfiguration.PermissionsSnapshot.IsSelected)
        SnapshotConfiguration.PermissionsSnapshot.State = SnapshotConfiguration.ScanState.Done;

      return true;
    }

    /// <summary>
    /// Only checks that the directory exists; the presence of monitoring.xml is not checked here.
    /// </summary>
    public bool IsSnapshotCreated(string snapshotDirPath, int snapshotId)
    {
      return ZlpIOHelper.DirectoryExists(snapshotDirPath);
    }

    public string ErrorKey { get { return "SNAP_SNAPSHOTTING_MODE_ERROR"; } }

    /// <summary>
    /// Requires monitoring.xml in snapshotDirPath, which Compare provides, and throws
    /// FileNotFoundException with a localized message when it is missing.
    /// </summary>
    public void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath)
    {
      var diff_path = CreateDiffFileName(snapshotDirPath);
      if (!ZlpIOHelper.FileExists(diff_path))
        throw new System.IO.FileNotFoundException(Messages.GetText("EXTERNALDIFF_NOTFOUND"));
      XDocument xml;

  using (var xmlReader = new XmlTextReader(diff_path))
      {
        // With no resolver, DTD and external entity references in the file are not fetched while
        // it loads.
        xmlReader.XmlResolver = null;
        xml = XDocument.Load(xmlReader, LoadOptions.None);
        xmlReader.Close();
      }                       

      // If either document has no root, the method returns with diffSummary unchanged and the file
      // still on disk.
      if (xml.Root == null || diffSummary.Root == null) return;
      // The loaded root takes the summary's name and attributes and keeps its own children. For
      // example, a root <monitor x="1"> merged into a summary rooted at <diff a="2"> becomes <diff
      // a="2">.
      xml.Root.RemoveAttributes();
      xml.Root.Name = diffSummary.Root.Name;
      xml.Root.Add(diffSummary.Root.Attributes());
 SsMakeExternalSnapshotTool.AddElement(diffSummary, xml, "mappedNetworkDrives");
        SsMakeExternalSnapshotTool.AddElement(diffSummary, xml, "networkConnectionsAndAdapters");
        SsMakeExternalSnapshotTool.AddElement(diffSummary, xml, "env_vars");
        SsMakeExternalSnapshotTool.AddElement(diffSummary, xml, "printers");
        SsMakeExternalSnapshotTool.AddElement(diffSummary, xml, "services");
      

      //Special Handling for LNk files
      foreach (var file in xml.Root.Descendants("file").Where(file =>
      {
        var si = file.Attribute("si"); var name = file.Attribute("name");
        return (si!=null && !si.Value.Equals("1")) 
        // ReSharper disable once PossibleNullReferenceException
        && (name != null && name.Value.ToLower().IndexOf(".lnk", StringComparison.Ordinal) > 0);
      }))
      {
        file.SetAttributeValue("type","lnk");
      }

      //Special Handling for ini and appended files
      //... The treatment is applied to added and changed files (si present and not "1"), as for .lnk files.
      //... Files whose type attribute is already set (e.g. the .lnk files) are skipped.
      var untypedChangedFiles = xml.Root.Descendants("file").Where(file =>
      {
        var si = file.Attribute("si");
        return (si != null && !si.Value.Equals("1"))
               && file.Attribute("type") == null;
      });
      // The query runs lazily here, so the lnk types set above are already visible to its type ==
      // null test. Files without a name are skipped, and ini is tested first, so a name matching
      // both patterns gets "ini".
      untypedChangedFiles.ForEach(file =>
      {
        var fileInfoZLP = (file.Attribute("name") != null) ? new ZlpFileInfo(file.Attribute("name").Value) : null;
        if (fileInfoZLP == null) return;
        if (SnapshotConfiguration.CheckFileRegExp("ini", fileInfoZLP.Name, fileInfoZLP.Extension))
        {
          file.SetAttributeValue("type", "ini");
          return;
        }
        if (SnapshotConfiguration.CheckFileRegExp("appended", fileInfoZLP.Name, fileInfoZLP.Extension))
          file.SetAttributeValue("type", "app");
      });
      // The loaded document replaces the caller's summary through the ref parameter. The file is
      // then deleted, so a second merge for the same directory throws FileNotFoundException.
      xml.Declaration = diffSummary.Declaration;
      diffSummary = xml;
      ZlpIOHelper.DeleteFile(diff_path);
    }

    public void Reset()
    {
      // Stop gets null here, whereas on snapshot 2 it gets the monitoring.xml path.
      Singleton<SystemMonitor>.Instance.Stop(null);
    }

    public void SaveConfiguration(XmlElement element)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Adds a trailing backslash only when it is missing, so C:\snap and C:\snap\ both give
    /// C:\snap\monitoring.xml.
    /// </summary>
    private static string CreateDiffFileName(string snapshotDirPath)
    {
      if (!snapshotDirPath.EndsWith("\\")) snapshotDirPath += "\\";
      return snapshotDirPath + "monitoring.xml";
    }
  }
}
