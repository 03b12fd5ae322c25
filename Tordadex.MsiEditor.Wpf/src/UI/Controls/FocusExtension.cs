/*
 * Defines an attached boolean property that lets a binding move keyboard focus to an element.
 * Focus is requested only when the value changes to true.
 */
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public static class FocusExtension
    {
        public static bool GetIsFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedProperty);
        }

        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached(
                "IsFocused", typeof(bool), typeof(FocusExtension),
                new UIPropertyMetadata(false, OnIsFocusedPropertyChanged));

        /// <summary>
        /// The callback runs only on real value changes, so setting true again while already true
        /// does nothing. Resetting to false never removes focus. The target must be a UIElement, or
        /// the cast throws.
        /// </summary>
        private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            if ((bool)e.NewValue)
            {
                element.Focus();
            }
        }
    }
}
