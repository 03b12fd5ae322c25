/*
 * A user control showing IconSource in a fixed 32 by 32 Image bound to the control's own
 * dependency property, so a new source shows with no further code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MSIGeneratorWPF.UI.Controls
{
    /// <summary>
    /// Shows the chosen shortcut icon (IconSource).
    /// </summary>
    public class IconSelectControl : UserControl
    {
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(IconSelectControl));

        public IconSelectControl()
        {
            var image = new Image { Width = 32, Height = 32 };
            // Source = this binds to the control itself, not to its DataContext, which holds the
            // view model.
            image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("IconSource") { Source = this });
            Content = image;
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }
    }
}
