/*
 * Runs an ICommand whenever a named event of an element fires. BindEvent finds the event on the
 * owner's runtime type, builds a delegate to the private OnEvent, and attaches it. Dispose
 * detaches that same delegate.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Commands
{
    /// <summary>
    /// Runs a command when an element raises the event named by EventCommand.Event.
    /// </summary>
    public class EventCommandHelper : IDisposable
    {
        private Delegate handler;

        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }

        public EventInfo Event { get; private set; }

        public DependencyObject Owner { get; private set; }

        public void BindEvent(DependencyObject owner, string eventName)
        {
            if (owner == null || string.IsNullOrEmpty(eventName))
                return;
            // An unknown event name throws. A null owner or an empty name returns silently.
            var eventInfo = owner.GetType().GetEvent(eventName);
            if (eventInfo == null)
                throw new ArgumentException($"{owner.GetType().Name} has no event {eventName}.", nameof(eventName));
            Owner = owner;
            Event = eventInfo;
            // OnEvent takes (object, EventArgs), so it can bind to handler types whose arguments
            // derive from EventArgs.
            handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, GetType().GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance));
            eventInfo.AddEventHandler(owner, handler);
        }

        private void OnEvent(object sender, EventArgs e)
        {
            // Command and CommandParameter are read at each firing, so they may be set before or
            // after BindEvent.
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
        }

        public void Dispose()
        {
            // If BindEvent never attached anything, Event is null and nothing is removed.
            Event?.RemoveEventHandler(Owner, handler);
            Event = null;
            Owner = null;
        }
    }
}
