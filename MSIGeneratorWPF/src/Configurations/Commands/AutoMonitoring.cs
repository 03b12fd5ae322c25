/*
 * Enters monitoring-only mode and raises the static OnExecute event.
 */
namespace MSIGeneratorWPF.Configurations.Commands
{
    using System;
    using BusinessLayer.Configurations;

    public class AutoMonitoring : ICmdLineCommand
    {
        public void Execute()
        {
            if (OnExecute != null)
            {
                // These flags and the start time are set only when a handler exists; with no
                // subscriber, Execute changes nothing.
                GeneralConfiguration.IsOnlyMonitoring = true;
                GeneralConfiguration.ProccesStartTime = DateTime.Now;
                OnExecute();
            }
        }

        public static event Action OnExecute;
    }
}
