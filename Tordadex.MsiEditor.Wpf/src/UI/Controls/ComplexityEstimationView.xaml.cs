/*
 * Hosts a chart and summary for a complexity estimate, taking all its data from outside through
 * dependency properties. A parent binds the estimation items, the points for each category, the
 * complexity level, and the report and recalculate commands. Every property starts as null, except
 * the level, which starts as its enum default. The only logic here is a chart draw hook that shows
 * a placeholder point in grey with no text.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Charts;
using Tordadex.MsiEditor.Configurations;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public partial class ComplexityEstimationView 
    {
        /// <summary>
        /// The items feed the chart. They are an ObservableCollection, so adding or removing items
        /// raises change notifications without replacing the collection itself.
        /// </summary>
        public ObservableCollection<EstimationItem> EstimationItems
        {
            get => (ObservableCollection<EstimationItem>)GetValue(EstimationItemsProperty);
            set => SetValue(EstimationItemsProperty, value);
        }

        public ComplexityEstimationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Point values are held as strings, not numbers, so any formatting has to happen before
        /// they are assigned.
        /// </summary>
        public string ComplexityIceErrorPoints
        {
            get => (string)GetValue(ComplexityIceErrorPointsProperty);
            set => SetValue(ComplexityIceErrorPointsProperty, value);
        }

        /// <summary>
        /// The metadata gives no default value, so WPF uses the enum's zero value until a value is
        /// bound or set.
        /// </summary>
        public ComplexityConfig.ComplexityLevel ComplexityLevel
        {
            get => (ComplexityConfig.ComplexityLevel)GetValue(ComplexityLevelProperty);
            set => SetValue(ComplexityLevelProperty, value);
        }

        /// <summary>
        /// The name registered here must match the name used in bindings. This property and the
        /// file, ODBC, registry and service point properties can only be reached through GetValue,
        /// SetValue or bindings.
        /// </summary>
        public static readonly DependencyProperty ComplexityCustomActionPointsProperty =
            DependencyProperty.Register("ComplexityCustomActionPoints", typeof(string),
                typeof(ComplexityEstimationView), new PropertyMetadata(null));

        public static readonly DependencyProperty EstimationItemsProperty = 
            DependencyProperty.Register("EstimationItems", 
                typeof(ObservableCollection<EstimationItem>), typeof(ComplexityEstimationView),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ComplexityFilePointsProperty = 
            DependencyProperty.Register("ComplexityFilePoints", typeof(string),
                typeof(ComplexityEstimationView), new PropertyMetadata(null));

        public static readonly DependencyProperty ComplexityIceErrorPointsProperty =
            DependencyProperty.Register("ComplexityIceErrorPoints", typeof(string),
                typeof(ComplexityEstimationView), new PropertyMetadata(null));

        public static readonly DependencyProperty ComplexityOdbcPointsProperty =
            DependencyProperty.Register("ComplexityOdbcPoints", typeof(string),
                typeof(ComplexityEstimationView), new PropertyMetadata(null));

        public static readonly DependencyProperty ComplexityRegistryPointsProperty =
            DependencyProperty.Register("ComplexityRegistryPoints", typeof(string),
                typeof(ComplexityEstimationView), new PropertyMetadata(null));

        public static readonly DependencyProperty ComplexityServicePointsProperty =
            DependencyProperty.Register("ComplexityServicePoints", typeof(string),
                typeof(ComplexityEstimationView), new PropertyMetadata(null));

        /// <summary>
        /// Both commands are supplied from outside and default to null, so nothing runs until a
        /// parent binds them.
        /// </summary>
        public static readonly DependencyProperty GenerateReportCommandProperty = 
            DependencyProperty.Register("GenerateReportCommand", typeof(ICommand),
            typeof(ComplexityEstimationView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty RecalculateComplexityCommandProperty =
            DependencyProperty.Register("RecalculateComplexityCommand", typeof(ICommand),
                typeof(ComplexityEstimationView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty ComplexityLevelProperty =
            DependencyProperty.Register("ComplexityLevel",
                typeof(ComplexityConfig.ComplexityLevel),
                typeof(ComplexityEstimationView), new UIPropertyMetadata());

        public ICommand GenerateReportCommand
        {
            get => (ICommand) GetValue(GenerateReportCommandProperty);
            set => SetValue(GenerateReportCommandProperty, value);
        }

        public ICommand RecalculateComplexityCommand 
        {
            get => (ICommand) GetValue(RecalculateComplexityCommandProperty);
            set => SetValue(RecalculateComplexityCommandProperty, value);
        }

        /// <summary>
        /// The chart raises this for each series point as it draws. Points that are not the
        /// placeholder keep their normal look.
        /// </summary>
        void ChartControl_OnCustomDrawSeriesPoint(object sender, CustomDrawSeriesPointEventArgs e)
        {
            // The placeholder lets an empty estimate still show a shape. Its label and legend are
            // blanked and it is painted light grey, so it does not look like real data.
            if (e.SeriesPoint.Argument == ComplexityEstimationConst.EmptyDiagramFakeValue)
            {
                e.LabelText = string.Empty;
                e.LegendText = string.Empty;
                e.DrawOptions.Color = System.Windows.Media.Colors.LightGray;
            }
        }
    }
}
