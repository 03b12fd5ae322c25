/*
 * Window that runs the FaderStoryboard resource only while visible and ties Topmost to focus: it
 * goes topmost on gaining focus, and on losing focus drops Topmost unless the main window or one
 * of its owned windows is still active, in which case it refocuses itself.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Tordadex.MsiEditor.Wpf.Controls;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EllipseAnimation.xaml
    /// </summary>
    public partial class EllipseAnimation : Window
    {
        Window mainWindow;

        public EllipseAnimation()
        {
            InitializeComponent();
            this.IsVisibleChanged += EllipseAnimationIsVisibleChanged;
        }

        /// <summary>
        /// Stores the main window whose activity decides whether this window stays on top; without
        /// it the LostFocus handler returns immediately.
        /// </summary>
        public EllipseAnimation(Window main) : this()
        {
            mainWindow = main;
        }

        public Window Main
        {
            get { return mainWindow; } 
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Hands focus back to the owner as this window closes.
            if (Owner != null)
            {
                Owner.Focus();
            }
        }

        private void EllipseAnimationIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // FindResource throws if the storyboard key cannot be found.
            Storyboard story = (Storyboard)FindResource("FaderStoryboard");

            if (this.Visibility == System.Windows.Visibility.Visible)
            {
                story.Begin();
            }
            else
            {
                story.Stop();
            }
        }

        private void EllipseAnimationWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Main == null)
            {
                return;
            }

            bool isActive = false;

            // Verify if main ovned window is active
            foreach (Window child in Main.OwnedWindows)
            {
                if (child.IsActive)
                {
                    isActive = true;
                }
            }

            // Verify if main windows is active
            if (!isActive)
            {
                isActive = Main.IsActive;
            }


            // Focus is still within the main window or its owned windows, so reclaim it; otherwise
            // drop Topmost so this window no longer stays above other windows.
            if (isActive == false)
            {
                Topmost = false;
            }
            else
            {
                this.Focus();
            }
        }

        private void EllipseAnimationWindow_GotFocus(object sender, RoutedEventArgs e)
        {
            Topmost = true;
        }
    }
}
