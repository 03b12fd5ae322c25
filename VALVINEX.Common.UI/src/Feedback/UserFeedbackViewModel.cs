/*
 * User-initiated variant of the feedback window: it preselects the Send option, names the archive
 * after the product and the session stamp, and then collects the log and screenshot through the
 * base class. Its texts come from resource keys with the FeedbackUser prefix, and its image is a
 * comments icon packed into the UI assembly.
 */
using VALVINEX.Common.Logging;
using TranslationByMarkupExtension;
using VALVINEX.Common.Adapters;
using System;

namespace VALVINEX.Common.UI.Feedback
{
    public class UserFeedbackViewModel : BaseFeedbackViewModel
    {
        /// <summary>
        /// Product name and stamp fill the placeholders: a product named Tool gives
        /// Tool_FeedbackReport_, then the stamp, then .zip.
        /// </summary>
        private const string Name = "{0}_FeedbackReport_{1}.zip";

        private readonly string fileName;

        public UserFeedbackViewModel(string tempMsiFilePath, string pathToLog, string supportEmailAddress,
            string productName, ZendeskCredentials credentials)
            : base(tempMsiFilePath, pathToLog, supportEmailAddress, credentials)
        {
            try
            {
                // fileName is set before CollectFeedbackData, because FeedbackFileName returns it;
                // any failure here is only logged.
                this.SelectedFeedbackOption = FeedbackOptoions.Send;
                fileName = string.Format(Name, productName, FeedbackTimeStamp);
                CollectFeedbackData();
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, $"ErrorFeedbackViewModel failed");
            }
        }

        /// <summary>
        /// Pack URI resolved against resources compiled into the VALVINEX.Common.UI assembly.
        /// </summary>
        public override string DisplayedImage => "/VALVINEX.Common.UI;component/Theme/ValvinexStyle/comments.png";

        public override string MainMessage1 =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserMainMessage1");

        public override string MainMessage2 =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserMainMessage2");

        public override string SaveOptionDescription1 =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserSaveOptionDescription1");

        public override string SaveOptionDescription2 =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserSaveOptionDescription2");

        public override string SaveOptionTitle =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserSaveOptionTitle");

        public override string SendOptionDescription =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserSendOptionDescription");

        public override string SendOptionTitle =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserSendOptionTitle");

        public override string WindowTitle =>
            ResxTranslationProvider.TranslateFromResource("FeedbackUserWindowTitle");

        /// <summary>
        /// Read by the base FeedbackFile to name and place the archive.
        /// </summary>
        protected override string FeedbackFileName => fileName;
    }
}
