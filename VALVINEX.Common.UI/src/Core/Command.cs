using System;
using System.Windows.Input;

namespace VALVINEX.Common.UI.Core
{
    /// <summary>
    /// ICommand over an action and an optional can-execute test (none means always enabled); WPF re-asks
    /// CanExecute whenever it re-checks its commands.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public Command(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => execute(parameter);
    }

    /// <summary>The generator's name for the same command.</summary>
    public class BaseCommand : Command
    {
        public BaseCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }
}
