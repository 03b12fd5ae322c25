/*
 * Attached properties that let XAML connect an event on an element, named by a string, to an
 * ICommand with a parameter. Setting Command, CommandParameter or Event creates or reuses one
 * EventCommandHelper per element, held in the private Helper property, and pushes the new value
 * into it. Event changes go to the helper's BindEvent. HandleDropEventArgs is separate: it hooks a
 * Control's Drop event and stores the latest drop arguments in the EventArgs property, where a
 * bound command can read them.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Commands
{
    public class EventCommand
    {
        /// <summary>
        /// Its change callback copies each new command into the element's helper.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(EventCommand),
                new FrameworkPropertyMetadata((ICommand)null, OnCommandChanged));
        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(EventCommand),
                new FrameworkPropertyMetadata((object)null, OnCommandParameterChanged));

        /// <summary>
        /// The default is an empty string, so only a non-empty name or a later change triggers
        /// OnEventChanged.
        /// </summary>
        public static readonly DependencyProperty EventProperty = DependencyProperty.RegisterAttached("Event",
            typeof(string), typeof(EventCommand), new FrameworkPropertyMetadata(string.Empty, OnEventChanged));

        /// <summary>
        /// Private storage for the per-element helper; it has no change callback, so it only holds
        /// state.
        /// </summary>
        private static readonly DependencyProperty HelperProperty = DependencyProperty.RegisterAttached("Helper",
            typeof(EventCommandHelper), typeof(EventCommand), new FrameworkPropertyMetadata((object)null));
        /// <summary>
        /// Written by OnControlDrop; nothing reacts when it changes.
        /// </summary>
        public static readonly DependencyProperty EventArgsProperty = DependencyProperty.RegisterAttached("EventArgs",
            typeof(EventArgs), typeof(EventCommand),
            new FrameworkPropertyMetadata((object)null));

        /// <summary>
        /// Switching this to true subscribes the Drop handler and switching it to false removes it.
        /// </summary>
        public static readonly DependencyProperty HandleDropEventArgsProperty = DependencyProperty.RegisterAttached(
            "HandleDropEventArgs",
            typeof(bool), typeof(EventCommand), new FrameworkPropertyMetadata(false, OnHandleDropEventArgsChanged));

        /// <summary>
        /// The Get/Set pairs are the static accessors WPF needs to resolve these attached
        /// properties from XAML.
        /// </summary>
        public static ICommand GetCommand(DependencyObject dependencyObject)
        {
            return (ICommand)dependencyObject.GetValue(CommandProperty);
        }

        public static object GetCommandParameter(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(CommandParameterProperty);
        }

        public static string GetEvent(DependencyObject dependencyObject)
        {
            return (string)dependencyObject.GetValue(EventProperty);
        }
        public static EventArgs GetEventArgs(DependencyObject dependencyObject)
        {
            return (EventArgs)dependencyObject.GetValue(EventArgsProperty);
        }

        public static void SetCommand(DependencyObject dependencyObject, ICommand value)
        {
            dependencyObject.SetValue(CommandProperty, value);
        }

        public static void SetCommandParameter(DependencyObject dependencyObject, object value)
        {
            dependencyObject.SetValue(CommandParameterProperty, value);
        }

        public static void SetEvent(DependencyObject dependencyObject, string value)
        {
            dependencyObject.SetValue(EventProperty, value);
        }
         public static void SetEventArgs(DependencyObject dependencyObject, EventArgs value)
        {
            dependencyObject.SetValue(EventArgsProperty, value);
        }

        public static bool GetHandleDropEventArgs(DependencyObject d)
        {
            return (bool) d.GetValue(HandleDropEventArgsProperty);
        }

        public static void SetHandleDropEventArgs(DependencyObject d, bool value)
        {
            d.SetValue(HandleDropEventArgsProperty, value);
        }

        private static void OnCommandChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            GetBindingHelper(dependencyObject).Command = (ICommand)e.NewValue;
        }

        private static void OnCommandParameterChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            GetBindingHelper(dependencyObject).CommandParameter = e.NewValue;
        }

        /// <summary>
        /// Rebinds the helper whenever the event name changes on an element.
        /// </summary>
        private static void OnEventChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var bindingHelper =
                GetBindingHelper(dependencyObject);

            // A helper that already has an event and owner is disposed before BindEvent runs
            // again.
            if (bindingHelper.Event != null && bindingHelper.Owner != null)
            {
                bindingHelper.Dispose();
            }

            // An empty new name makes the helper bind the previous name again. For example, a
            // change from "Click" to "" calls BindEvent with "Click".
            if (string.IsNullOrEmpty(e.NewValue.ToString()))
            {
                bindingHelper.BindEvent(dependencyObject, e.OldValue.ToString());
                return;
            }

            bindingHelper.BindEvent(dependencyObject, e.NewValue.ToString());

        }

        /// <summary>
        /// The helper is created on first use and stored on the element. Command, CommandParameter
        /// and Event therefore share one helper in whatever order XAML sets them.
        /// </summary>
        private static EventCommandHelper GetBindingHelper(DependencyObject dependencyObject)
        {
            var eventCommandHelper = GetHelper(dependencyObject);

            if (eventCommandHelper == null)
            {
                eventCommandHelper = new EventCommandHelper();
                SetHelper(dependencyObject, eventCommandHelper);
            }

            return eventCommandHelper;
        }

        private static EventCommandHelper GetHelper(DependencyObject dependencyObject)
        {
            return (EventCommandHelper)dependencyObject.GetValue(HelperProperty);
        }

        private static void SetHelper(DependencyObject dependencyObject, EventCommandHelper value)
        {
            dependencyObject.SetValue(HelperProperty, value);
        }

        private static void OnHandleDropEventArgsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            // Only Control instances get the Drop subscription; other objects are ignored.
            var control = dependencyObject as Control;
            if (control != null)
            {
                if ((bool)e.NewValue)
                {
                    control.Drop += OnControlDrop;
                    return;
                }
                control.Drop -= OnControlDrop;
            }
        }

        // Making event args accessible from bound command
        static void OnControlDrop(object sender, EventArgs e)
        {
            // The sender is the Control that subscribed, so the cast holds, and each drop
            // overwrites the arguments stored before it.
            SetEventArgs((DependencyObject)sender, e);
        }


    }
}
