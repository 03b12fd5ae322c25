/*
 * Raises no events, unlike the other commands: it marks the configuration as rebooted and then
 * calls Pools.Create with FormName.SelectMode.
 */
using System.Windows;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Tables;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.Configurations.Commands
{
    public class WaitingUserAction : ICmdLineCommand
    {
       public void Execute()
        {
            // Set first, so the flag is already true when Pools.Create runs.
            GeneralConfiguration.IsRebooted = true;
            Pools.Create(FormName.SelectMode);
        }
    }
}
