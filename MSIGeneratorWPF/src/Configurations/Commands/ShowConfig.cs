/*
 * Raises the static OnExecute event when it has a subscriber.
 */
namespace MSIGeneratorWPF.Configurations.Commands
{
    using System;
    public class ShowConfig : ICmdLineCommand
    {
        public void Execute()
        {
            if (OnExecute != null)
                OnExecute();
        }

        public static event Action OnExecute;
    }
}
