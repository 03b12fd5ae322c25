using System.Windows;
using AppV5Builder.Business.Snapshots;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Tables;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.EventManager;
using MSIGeneratorWPF.BAL.Loggers;
using MSIGeneratorWPF.Business.Utilities;
using MSIGeneratorWPF.Dialogs;
using MSIGeneratorWPF.Resources;

namespace MSIGeneratorWPF.Configurations.Commands
{
    public class WaitingUserAction : ICmdLineCommand
    {
       /// <summary>
       /// Marks the session as rebooted before Pools creates the SelectMode form.
       /// </summary>
       public void Execute()
        {
            GeneralConfiguration.IsRebooted = true;
            Pools.Create(FormName.SelectMode);
        }
    }
}
