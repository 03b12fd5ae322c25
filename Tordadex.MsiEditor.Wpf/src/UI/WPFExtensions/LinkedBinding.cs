using System.Windows;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.UI.WPFExtensions
{
    /// <summary>
    /// A binding to the menu's view model that a style's setter can hold (a plain Binding), and the
    /// attached StaticResourceKey that marks the tool tips such setters show.
    /// </summary>
    public class LinkedBinding : Binding
    {
        public static readonly DependencyProperty StaticResourceKeyProperty =
            DependencyProperty.RegisterAttached("StaticResourceKey", typeof(bool), typeof(LinkedBinding), new PropertyMetadata(false));

        public LinkedBinding()
        {
        }

        public LinkedBinding(string path) : base(path)
        {
        }

        public static bool GetStaticResourceKey(DependencyObject element) => (bool)element.GetValue(StaticResourceKeyProperty);

        public static void SetStaticResourceKey(DependencyObject element, bool value) => element.SetValue(StaticResourceKeyProperty, value);
    }
}
