namespace VALVINEX.Common.UI.Feedback
{
    /// <summary>
    /// The crash report and user feedback window over an ErrorFeedbackViewModel or UserFeedbackViewModel:
    /// it closes when the view model asks, and closing it removes the report's working files.
    /// </summary>
    public partial class FeedbackWindow
    {
        public FeedbackWindow(BaseFeedbackViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.RequestClose += (sender, e) => Close();
            Closing += viewModel.OnWindowClosing;
        }
    }
}
