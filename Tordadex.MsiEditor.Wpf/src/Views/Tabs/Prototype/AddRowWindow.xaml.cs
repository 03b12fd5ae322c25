using System;
using System.Windows;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    /// <summary>
    /// Logic for AddRowWindow.xaml
    /// </summary>
    public partial class AddRowWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddRowWindow"/> class.
        /// </summary>
        public AddRowWindow()
        {
            this.InitializeComponent();
            this.Loaded += this.OnLoad;
        }

        /// <summary>
        /// Implement focus on first element
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            // Focus goes to the collection control first, and moving it Next then lands on its
            // first focusable child.
            ListBoxTemplatesControls.Focus();

            var traversalRequest = new TraversalRequest(FocusNavigationDirection.Next);
            var focusedElement = Keyboard.FocusedElement as UIElement;

            // If nothing took focus, focus is not moved.
            if (focusedElement != null)
            {
                focusedElement.MoveFocus(traversalRequest);
            }
        }
    }
}
