namespace VALVINEX.Common.Configuration
{
    public interface ICommonConfiguration
    {
        /// <summary>
        ///     Gets license path
        /// </summary>
        string LicensePath { get; }

        /// <summary>
        ///     Gets helpUrl.
        /// </summary>
        string HelpUrl { get; }

        /// <summary>
        ///     Gets helpPath
        /// </summary>
        string HelpPath { get; }


        /// <summary>
        ///     Gets Product Website Url.
        /// </summary>
        string ProductWebsiteUrl { get; }

        /// <summary>
        ///     Gets Buy Now Url.
        /// </summary>
        string BuyNowUrl { get; }

        /// <summary>
        ///     Gets Evaluation Url.
        /// </summary>
        string EvaluationUrl { get; }

        /// <summary>
        ///     Gets Support Portal Url.
        /// </summary>
        string SupportPortalUrl { get; }

        /// <summary>
        ///     Gets Support Email.
        /// </summary>
        string SupportEmail { get; }
        string ZendeskLogin { get; }
        string ZendeskPassword { get; }
        string ZendeskApiUrl { get; }
    }
}
