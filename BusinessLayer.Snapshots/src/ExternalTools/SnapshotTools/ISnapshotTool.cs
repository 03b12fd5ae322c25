using System.Diagnostics;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
  /// <summary>
  /// A capture method: takes the snapshots (or records between them), compares them and merges
  /// its diff into the diff summary. The Is…External flags tell which categories it captures
  /// itself; the others are taken by the regular snapshot.
  /// </summary>
  public interface ISnapshotTool
  {
    bool IsEnvVarsSnapshotExternal { get; }
    bool IsLoaclFilesSnapshotExternal { get; }
    bool IsNetworkAdaptersSnapshotExternal { get; }
    bool IsNetworkFilesSnapshotExternal { get; }
    bool IsPermissionSnapshotExternal { get; }
    bool IsPrintersSnapshotExternal { get; }
    bool IsRegistrySnaphotExternal { get; }
    bool IsServicesSnapshotExternal { get; }

    /// <summary>The running external program, null when there is none</summary>
    ToolMonitor Monitor { get; }

    string ErrorKey { get; }

    void CleanUp(string snapshotDirPath, int snapshotId);

    bool Compare(string snapshotDirPath, string snapshotDirPath2 = null);

    void Configure(XElement toolConfigNode);

    bool CreateMultiSnapshot(string snapshotDirPath, int snapshotId, bool copyFiles, SnapshotSemaphor semaphor);

    bool IsSnapshotCreated(string snapshotDirPath, int snapshotId);

    void MergeDiffFile(ref XDocument diffSummary, string snapshotDirPath);

    void Reset();
  }

  /// <summary>
  /// Tells a tool waiting for its program that the user cancelled the snapshot (the handle, or
  /// the snapshot settings' abort).
  /// </summary>
  public class SnapshotSemaphor
  {
    public SnapshotSemaphor(WaitHandle cancelled)
    {
      Cancelled = cancelled;
    }

    public WaitHandle Cancelled { get; private set; }

    public bool IsCancelled
    {
      get { return Cancelled.WaitOne(0) || SnapshotConfiguration.AbortSnapshoting; }
    }
  }

  /// <summary>
  /// The external program a tool runs.
  /// </summary>
  public class ToolMonitor
  {
    public ToolMonitor(Process process)
    {
      Process = process;
    }

    public Process Process { get; private set; }

    public bool IsRunning
    {
      get { return !Process.HasExited; }
    }

    /// <summary>Waits for the program's end; false (the program killed) when cancelled first</summary>
    public bool WaitForExit(SnapshotSemaphor semaphor)
    {
      while (!Process.WaitForExit(200))
      {
        if (semaphor != null && semaphor.IsCancelled)
        {
          Process.Kill();
          return false;
        }
      }
      Process.WaitForExit();
      return true;
    }
  }
}
