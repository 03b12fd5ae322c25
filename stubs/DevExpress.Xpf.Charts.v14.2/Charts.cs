// Stand-in for DevExpress.Xpf.Charts.v14.2 (DevExpress WPF charts, not served): the custom-draw event the MSI editor
// handles, on a plain chart that lists each point of its ItemsSource as a colored bar with its label.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]

namespace DevExpress.Xpf.Charts
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public class SeriesPoint
    {
        public string Argument { get; set; }

        public double Value { get; set; }
    }

    public class DrawOptions
    {
        public Color Color { get; set; }
    }

    public class CustomDrawSeriesPointEventArgs : EventArgs
    {
        public SeriesPoint SeriesPoint { get; set; }

        public DrawOptions DrawOptions { get; set; }

        public string LabelText { get; set; }

        public string LegendText { get; set; }
    }

    public delegate void CustomDrawSeriesPointEventHandler(object sender, CustomDrawSeriesPointEventArgs e);

    /// <summary>A chart of the ItemsSource's points (ArgumentDataMember, ValueDataMember): one bar per point, its width in proportion to the value.</summary>
    public class ChartControl : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(ChartControl), new PropertyMetadata((d, e) => ((ChartControl)d).Draw()));

        private static readonly Color[] Palette = { Colors.SteelBlue, Colors.Orange, Colors.SeaGreen, Colors.IndianRed, Colors.MediumPurple, Colors.Goldenrod };

        public event CustomDrawSeriesPointEventHandler CustomDrawSeriesPoint;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string ArgumentDataMember { get; set; }

        public string ValueDataMember { get; set; }

        private void Draw()
        {
            var panel = new StackPanel();
            Content = panel;
            if (ItemsSource == null)
            {
                return;
            }

            int index = 0;
            foreach (var item in ItemsSource)
            {
                var point = new SeriesPoint
                {
                    Argument = Convert.ToString(Member(item, ArgumentDataMember)),
                    Value = Convert.ToDouble(Member(item, ValueDataMember) ?? 0)
                };
                var args = new CustomDrawSeriesPointEventArgs
                {
                    SeriesPoint = point,
                    DrawOptions = new DrawOptions { Color = Palette[index++ % Palette.Length] },
                    LabelText = point.Value.ToString(),
                    LegendText = point.Argument
                };
                CustomDrawSeriesPoint?.Invoke(this, args);
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                // A bar is 4 pixels wide per unit of value and never narrower than 4, so a value
                // of 10 gives 40, and 0 or a negative value gives 4. There are no axes or scaling,
                // unlike a DevExpress chart.
                row.Children.Add(new Rectangle { Width = Math.Max(4, point.Value * 4), Height = 12, Fill = new SolidColorBrush(args.DrawOptions.Color) });
                row.Children.Add(new TextBlock { Text = $" {args.LegendText} {args.LabelText}".TrimEnd() });
                panel.Children.Add(row);
            }
        }

        private static object Member(object item, string name)
        {
            return name == null ? item : TypeDescriptor.GetProperties(item)[name]?.GetValue(item);
        }
    }
}
