/*
 * A WPF user control that shows capture progress through six dependency properties: time and
 * status text, a current and maximum value, a width and a hide flag. The constructor makes the
 * control itself the data context of its inner grid, so bindings declared inside that grid resolve
 * against these properties rather than against whatever data context the host page supplies.
 */
using System.Windows;
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.Wizards.CaptureInstallationViews
{
    /// <summary>
    /// Interaction logic for CaptureProgressControl.xaml
    /// </summary>
    public partial class CaptureProgressControl : UserControl
    {
        /// <summary>
        /// The text properties default to string.Empty, not null, so bound text starts out blank.
        /// </summary>
        public static readonly DependencyProperty TimeTextProperty = DependencyProperty.Register("TimeText", typeof(string), typeof(CaptureProgressControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register("StatusText", typeof(string), typeof(CaptureProgressControl), new PropertyMetadata(string.Empty));
        /// <summary>
        /// CurrentValue and MaximumValue both default to 0 until the host binds or sets them.
        /// </summary>
        public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue", typeof(int), typeof(CaptureProgressControl), new PropertyMetadata(0));
        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue", typeof(int), typeof(CaptureProgressControl), new PropertyMetadata(0));
        public static readonly DependencyProperty ProgressWidthProperty = DependencyProperty.Register("ProgressWidth", typeof(int), typeof(CaptureProgressControl), new PropertyMetadata(0));
        /// <summary>
        /// NeedToHide starts as true, so anything bound to it sees the hidden state until a host
        /// sets it to false.
        /// </summary>
        public static readonly DependencyProperty NeedToHideProperty = DependencyProperty.Register("NeedToHide", typeof(bool), typeof(CaptureProgressControl), new PropertyMetadata(true));
        public CaptureProgressControl()
        {
            InitializeComponent();

            // Only mainGrid gets this control as its context, so the control's own DataContext is
            // still inherited from its parent and outside bindings on these properties keep
            // resolving against the parent's view model.
            mainGrid.DataContext = this;
        }

        /// <summary>
        /// The wrappers only call GetValue and SetValue, because WPF bindings and styles write the
        /// dependency property directly and bypass the setter, so logic placed in a setter would
        /// not run for bound changes.
        /// </summary>
        public string TimeText
        {
            get { return (string)this.GetValue(TimeTextProperty); }
            set
            {
                this.SetValue(TimeTextProperty, value);
            }
        }

        public string StatusText
        {
            get { return (string)this.GetValue(StatusTextProperty); }
            set
            {
                this.SetValue(StatusTextProperty, value);
            }
        }

        public int CurrentValue
        {
            get { return (int)this.GetValue(CurrentValueProperty); }
            set
            {
                this.SetValue(CurrentValueProperty, value);
            }
        }

        public int MaximumValue
        {
            get { return (int)this.GetValue(MaximumValueProperty); }
            set
            {
                this.SetValue(MaximumValueProperty, value);
            }
        }

        public int ProgressWidth
        {
            get { return (int)this.GetValue(ProgressWidthProperty); }
            set
            {
                this.SetValue(ProgressWidthProperty, value);
            }
        }

        public bool NeedToHide
        {
            get { return (bool)this.GetValue(NeedToHideProperty); }
            set
            {
                this.SetValue(NeedToHideProperty, value);
            }
        }
    }
}
