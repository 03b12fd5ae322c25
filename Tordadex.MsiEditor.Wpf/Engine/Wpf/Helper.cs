namespace Tordadex.MsiEditor.Wpf.Helpers
{
    using System.Windows;
    using System.Windows.Media;
    using Tordadex.MsiEditor.Extensions;

    /// <summary>
    /// Walks of the WPF visual tree.
    /// </summary>
    public static class Helper
    {
        /// <summary>The first descendant of the type (depth first), or null.</summary>
        public static T FindFirstChild<T>(this DependencyObject parent)
            where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? child.FindFirstChild<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The first descendant of the type with the name, or null.</summary>
        public static T FindChild<T>(this DependencyObject parent, string name)
            where T : FrameworkElement
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child is T element && element.Name == name ? element : child.FindChild<T>(name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The nearest ancestor of the type, or null.</summary>
        public static T FindAncestor<T>(this DependencyObject child)
            where T : DependencyObject
        {
            for (var parent = child.GetParent(); parent != null; parent = parent.GetParent())
            {
                if (parent is T found)
                {
                    return found;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Walks up the visual tree.
    /// </summary>
    public static class VisualHelper
    {
        public static T FindAncestor<T>(DependencyObject child)
            where T : DependencyObject
        {
            return Helper.FindAncestor<T>(child);
        }
    }
}
