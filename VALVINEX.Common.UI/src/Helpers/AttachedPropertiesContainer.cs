using System.Windows;

namespace VALVINEX.Common.UI.Helpers
{
    /// <summary>
    /// Custom attached properties
    /// </summary>
    /// <remarks>
    /// Please don't use XAML-specific things in this class.
    /// </remarks>
    public class AttachedPropertiesContainer : DependencyObject
    {
        #region ReadOnly

        /// <summary>
        /// Read-only attached property
        /// </summary>
        public static readonly DependencyProperty ReadOnlyProperty =
            DependencyProperty.RegisterAttached(
                name: "ReadOnly",
                propertyType: typeof(bool),
                ownerType: typeof(AttachedPropertiesContainer),
                defaultMetadata: new PropertyMetadata(defaultValue: false));

        /// <summary>
        /// Set <see cref="ReadOnlyProperty"/> property
        /// </summary>
        /// <param name="element"><see cref="DependencyObject"/> with the property set</param>
        /// <param name="value"><see cref="ReadOnlyProperty"/> value</param>
        public static void SetReadOnly(DependencyObject element, bool value)
        {
            // Standard attached-property accessor pair; XAML finds it by the Set/Get plus property
            // name convention, so the names must match "ReadOnly".
            element.SetValue(ReadOnlyProperty, value);
        }

        /// <summary>
        /// Get <see cref="ReadOnlyProperty"/> property
        /// </summary>
        /// <param name="element"><see cref="DependencyObject"/> with the property set</param>
        /// <returns><see cref="ReadOnlyProperty"/> value</returns>
        public static bool GetReadOnly(DependencyObject element)
        {
            return (bool)element.GetValue(ReadOnlyProperty);
        }
        #endregion

        #region ApplyOpacityIfDisabled

        /// <summary>
        /// Defaults to true, unlike ReadOnly, so elements get the disabled-opacity treatment unless
        /// they opt out.
        /// </summary>
        public static readonly DependencyProperty ApplyOpacityIfDisabledProperty =
            DependencyProperty.RegisterAttached(
                name: "ApplyOpacityIfDisabled",
                propertyType: typeof(bool),
                ownerType: typeof(AttachedPropertiesContainer),
                defaultMetadata: new PropertyMetadata(defaultValue: true));

        /// <summary>
        /// Accessor names must match the registered name "ApplyOpacityIfDisabled" for XAML to
        /// resolve them.
        /// </summary>
        public static void SetApplyOpacityIfDisabled(DependencyObject element, bool value)
        {
            element.SetValue(ApplyOpacityIfDisabledProperty, value);
        }

        public static bool GetApplyOpacityIfDisabled(DependencyObject element)
        {
            return (bool)element.GetValue(ApplyOpacityIfDisabledProperty);
        }
        #endregion
    }
}
