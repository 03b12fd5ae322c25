/*
 * A user control whose only content is an AppxLogoImage; each change of LogoPath, by binding or
 * code, runs ShowLogo through the property callback, which sizes the image to MaxWidth and
 * MaxHeight.
 */
using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.Controls
{
    /// <summary>
    /// Shows an AppX logo file (LogoPath) within its size (AppxLogoImage).
    /// </summary>
    public class AppxLogoControl : UserControl
    {
        public static readonly DependencyProperty LogoPathProperty = DependencyProperty.Register("LogoPath", typeof(string), typeof(AppxLogoControl),
            new PropertyMetadata(null, (d, e) => ((AppxLogoControl)d).ShowLogo()));

        private readonly AppxLogoImage image = new AppxLogoImage();

        public AppxLogoControl()
        {
            Content = image;
        }

        public string LogoPath
        {
            get { return (string)GetValue(LogoPathProperty); }
            set { SetValue(LogoPathProperty, value); }
        }

        private void ShowLogo()
        {
            // A null, empty or missing path fails File.Exists, so the image keeps what it last
            // showed.
            if (System.IO.File.Exists(LogoPath))
            {
                image.SetImage(LogoPath, MaxWidth, MaxHeight);
            }
        }
    }
}
