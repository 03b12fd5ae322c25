namespace VALVINEX.Common.UI.Feedback
{
    /// <summary>What submitting the feedback does: save the zip for later, or send it as a support ticket.</summary>
    public enum FeedbackOptoions
    {
        Save,
        Send
    }
}
