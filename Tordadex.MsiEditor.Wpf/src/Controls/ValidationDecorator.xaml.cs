/*
 * User control that wraps arbitrary content, supplied through Child, together with a validation
 * model. It also carries an alignment value for a validation icon. All three are dependency
 * properties, so its XAML and callers can bind to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.PackageDesigner.FilesTab;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    [ContentProperty("Child")]
    public partial class ValidationDecorator : UserControl
    {
        /// <summary>
        /// Defaults to VerticalAlignment.Top through the registered metadata.
        /// </summary>
        public VerticalAlignment IconVertivalAlignment
        {
            get { return (VerticalAlignment)GetValue(IconVertivalAlignmentProperty); }
            set { SetValue(IconVertivalAlignmentProperty, value); }
        }

        public static readonly DependencyProperty IconVertivalAlignmentProperty =
            DependencyProperty.Register("IconVertivalAlignment", typeof(VerticalAlignment), typeof(ValidationDecorator), new PropertyMetadata(VerticalAlignment.Top));

        /// <summary>
        /// Typed as object, so any element or value can be wrapped. It is null until set.
        /// </summary>
        public object Child
        {
            get { return GetValue(ChildProperty); }
            set { SetValue(ChildProperty, value); }
        }

        public static readonly DependencyProperty ChildProperty =
            DependencyProperty.Register("Child", typeof(object), typeof(ValidationDecorator), new PropertyMetadata());

        /// <summary>
        /// Empty metadata is registered, so Validation is null until bound or assigned.
        /// </summary>
        public ValidationFieldModel Validation
        {
            get { return (ValidationFieldModel)GetValue(ValidationProperty); }
            set { SetValue(ValidationProperty, value); }
        }


        public static readonly DependencyProperty ValidationProperty =
            DependencyProperty.Register("Validation", typeof(ValidationFieldModel), typeof(ValidationDecorator), new PropertyMetadata());

        public ValidationDecorator()
        {
            InitializeComponent();
        }
    }
}
