using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers.Validators;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Checks and windows the view models and validation rules share.
    /// </summary>
    public static partial class Helper
    {
        /// <summary>Gets the form of an identifier (a letter or '_', then letters, digits, '_' and '.').</summary>
        public static Regex MsiIdentifierValidationRuleRegex => MsiValueValidator.IdentifierRegex;

        private static readonly Regex HostNameRegex = new Regex(@"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$", RegexOptions.CultureInvariant);

        /// <summary>Tells whether the text is an IP address or a host name.</summary>
        public static bool IsValidServerNameAndIp(string value)
        {
            return !string.IsNullOrEmpty(value) && (IPAddress.TryParse(value, out _) || HostNameRegex.IsMatch(value));
        }

        /// <summary>Shows a message in a window of the given size, with one button that closes it.</summary>
        public static void ShowWindowInformation(string title, string buttonText, string message, double width, double height)
        {
            var window = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                Owner = GeneralConfig.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            var button = new Button { Content = buttonText, IsDefault = true, IsCancel = true, MinWidth = 80, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            button.Click += (s, e) => window.Close();
            var panel = new DockPanel();
            DockPanel.SetDock(button, Dock.Bottom);
            panel.Children.Add(button);
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) });
            window.Content = panel;
            window.ShowDialog();
        }
    }
}
