/*
 * Picks the snapshot tool used for captures from a packaging method held in static state. The
 * static constructor and every assignment to PackagingMethod run Configure. Configure chooses the
 * tool, stores the capture folder name, and rebuilds SnapshotConfiguration.SnapShotFolder from it.
 * It then hands the new tool its configuration node. Current is replaced on each run, so callers
 * should read it after setting PackagingMethod.
 */
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Snapshots.ExternalTools.SnapshotTools
{
  public static class ExternalSnapshotTool
  {
    #region public static enum PackagingMethodEnum

    public enum PackagingMethodEnum
    {
      Undefined = 0,
      Snapshotting = 1,
      Monitoring = 2,
      /// <summary>
      /// An alias with the same value 2 as Monitoring, so the switch below needs no separate case
      /// for it.
      /// </summary>
      SystemMonitoring = Monitoring
    }

    #endregion

    #region public static members

    public static PackagingMethodEnum PackagingMethod
    {
      get { return packagingMethod; }

      set
      {
        packagingMethod = value;
        Configure();
      }
    }

    public static ISnapshotTool Current { get; private set; }

    public static void Configure()
    {
      switch (packagingMethod)
      {
        // Undefined is the default of the field, so the tool created by the static constructor is
        // the SsMake-based one.
        case PackagingMethodEnum.Undefined:
        case PackagingMethodEnum.Snapshotting:
          SnapshotConfiguration.SetupCaptureFolderName = "SetupCapture";
          Current = new SsMakeExternalSnapshotTool();
          break;

        case PackagingMethodEnum.Monitoring:
          SnapshotConfiguration.SetupCaptureFolderName = "Monitoring";
          Current = new MonitoringSnapshotTool();
          break;
      }

      SnapshotConfiguration.SnapShotFolder = SnapshotConfiguration.SnapShotFolderSysTracer +
                                             "\\" + SnapshotConfiguration.SetupCaptureFolderName;

      XElement node = SnapshotConfiguration.GetConfigurationNode((IConfigurationNode)Current);
      Current.Configure(node);
    }

    #endregion

    private static PackagingMethodEnum packagingMethod;

    static ExternalSnapshotTool()
    {
      Configure();
    }
  }
}
