/*
 * Raises the static BeforeExecute event and then OnExecute, passing each one through FireAction.
 */
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;

namespace MSIGeneratorWPF.Configurations.Commands
{
    using System;
    public class AutoSnapshoting : ICmdLineCommand
    {
        public void Execute()
        {
            FireAction(BeforeExecute);
            FireAction(OnExecute);
        }
        public static event Action OnExecute;
        public static event Action BeforeExecute;

        /// <summary>
        /// Invokes the given delegate only when it is non-null; Execute calls it first with
        /// BeforeExecute, then with OnExecute.
        /// </summary>
        public void FireAction(Action action)
        {
            var handler = action;
            if (handler != null) handler();
        }
    }
}
