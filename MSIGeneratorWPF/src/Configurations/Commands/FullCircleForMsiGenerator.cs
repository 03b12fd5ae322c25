/*
 * Raises the static BeforeExecute event and then OnExecute, skipping either one when it has no
 * subscriber.
 */
namespace MSIGeneratorWPF.Configurations.Commands
{
    using System;
    public class FullCircleForMsiGenerator : ICmdLineCommand
    {
        public void Execute()
        {
            if (BeforeExecute != null)
                BeforeExecute();

            if (OnExecute != null)
                OnExecute();
        }

        public static event Action BeforeExecute;
        public static event Action OnExecute;
    }
}
