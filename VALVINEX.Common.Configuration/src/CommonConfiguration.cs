/*
 * Maps the attributes of one configuration section onto typed properties, every one of them
 * declared required, so the configuration system rejects a section that lacks any of them. Path
 * values are stored relative to the application and turned into absolute paths under its base
 * directory on first read. The two credential values are stored encoded and decoded through
 * CryptoHelper.DesDecrypt on first read. Each derived value is cached in a private field and
 * recomputed only while that field is null or empty. The members ending in "Property" expose the
 * stored attribute text, and their counterparts give callers the resolved form.
 */
#region

using System;
using System.Configuration;
using System.IO;
using VALVINEX.Common.Configuration.Helpers;

#endregion

namespace VALVINEX.Common.Configuration
{
    internal class CommonConfiguration : ConfigurationSection, ICommonConfiguration
    {
        /// <summary>
        /// Attribute names in the XML section; each must match both its ConfigurationProperty
        /// attribute and the indexer key used in the accessors.
        /// </summary>
        private const string LicensePathName = "licensePath";
        private const string HelpUrlName = "helpUrl";
        private const string HelpPathName = "helpPath";
        private const string ProductWebsiteUrlName = "productWebsiteUrl";
        private const string BuyNowUrlName = "buyNowUrl";
        private const string SupportPortalUrlName = "supportPortalUrl";
        private const string EvaluationUrlName = "evaluationUrl";
        private const string SupportEmailName = "supportEmail";
        private const string ZendeskApiUrlName = "zendeskUrl";
        private const string ZendeskLoginName = "zendeskLogin";
        private const string ZendeskPasswordName = "zendeskPwd";
        /// <summary>
        /// Caches for the resolved or decoded values; they stay null until the matching getter is
        /// first called.
        /// </summary>
        private string licensePath;
        private string helpPath;
        private string zendeskLogin;
        private string zendeskPassword;

        /// <summary>
        ///     Gets license path
        /// </summary>
        public string LicensePath
        {
            get
            {
                if (String.IsNullOrEmpty(licensePath))
                {
                    // Path.Combine returns its second argument unchanged when that argument is
                    // rooted, so an absolute licensePath is kept as written; e.g. base "C:\App\"
                    // with "lic\key.lic" gives "C:\App\lic\key.lic".
                    licensePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicensePathProperty);
                }

                return licensePath;
            }
        }

        /// <summary>
        ///     Gets or sets license path
        /// </summary>
        [ConfigurationProperty(LicensePathName, IsRequired = true)]
        public string LicensePathProperty
        {
            // Reads through the ConfigurationSection indexer, which holds the value parsed from
            // the file.
            get { return (string)this[LicensePathName]; }
            set { this[LicensePathName] = value; }
        }

        /// <summary>
        ///     Gets or sets helpUrl.
        /// </summary>
        [ConfigurationProperty(HelpUrlName, IsRequired = true)]
        public string HelpUrl
        {
            get { return (string)this[HelpUrlName]; }
            set { this[HelpUrlName] = value; }
        }

        /// <summary>
        ///     Gets or sets helpPath
        /// </summary>
        [ConfigurationProperty(HelpPathName, IsRequired = true)]
        public string HelpPathProperty
        {
            get { return (string)this[HelpPathName]; }
            set { this[HelpPathName] = value; }
        }

        /// <summary>
        ///     Gets helpPath
        /// </summary>
        public string HelpPath
        {
            get
            {
                if (String.IsNullOrEmpty(helpPath))
                {
                    // Resolved the same way as LicensePath: a relative helpPath is anchored at the
                    // base directory, and an absolute one is kept.
                    helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HelpPathProperty);
                }

                return helpPath;
            }
        }

        /// <summary>
        ///     Gets or sets Product Website Url.
        /// </summary>
        [ConfigurationProperty(ProductWebsiteUrlName, IsRequired = true)]
        public string ProductWebsiteUrl
        {
            get { return (string)this[ProductWebsiteUrlName]; }
            set { this[ProductWebsiteUrlName] = value; }
        }

        /// <summary>
        ///     Gets or sets Buy NowUrl.
        /// </summary>
        [ConfigurationProperty(BuyNowUrlName, IsRequired = true)]
        public string BuyNowUrl
        {
            get { return (string)this[BuyNowUrlName]; }
            set { this[BuyNowUrlName] = value; }
        }

        /// <summary>
        ///     Gets or sets Evaluation Url.
        /// </summary>
        [ConfigurationProperty(EvaluationUrlName, IsRequired = true)]
        public string EvaluationUrl
        {
            get { return (string)this[EvaluationUrlName]; }
            set { this[EvaluationUrlName] = value; }
        }

        /// <summary>
        ///     Gets or sets Support Portal Url.
        /// </summary>
        [ConfigurationProperty(SupportPortalUrlName, IsRequired = true)]
        public string SupportPortalUrl
        {
            get { return (string)this[SupportPortalUrlName]; }
            set { this[SupportPortalUrlName] = value; }
        }

        /// <summary>
        ///     Gets or sets Support Email.
        /// </summary>
        [ConfigurationProperty(SupportEmailName, IsRequired = true)]
        public string SupportEmail
        {
            get { return (string)this[SupportEmailName]; }
            set { this[SupportEmailName] = value; }
        }

        /// <summary>
        ///     Gets zendesk login.
        /// </summary>
        public string ZendeskLogin
        {
            get
            {
                // DesDecrypt returns an empty string on any failure. A value that cannot be
                // decoded therefore leaves the cache empty, so decoding is retried on every read
                // and returns empty each time.
                if (String.IsNullOrEmpty(zendeskLogin))
                {
                    zendeskLogin = CryptoHelper.DesDecrypt(ZendeskLoginPropery);
                }

                return zendeskLogin;
            }
        }

        /// <summary>
        ///     Gets zendesk password.
        /// </summary>
        public string ZendeskPassword
        {
            get
            {
                if (String.IsNullOrEmpty(zendeskPassword))
                {
                    // Decoded lazily like ZendeskLogin, with the same retry on every read while
                    // the result stays empty.
                    zendeskPassword = CryptoHelper.DesDecrypt(ZendeskPasswordProperty);
                }

                return zendeskPassword;
            }
        }

        /// <summary>
        ///     Gets or sets zendesk login.
        /// </summary>
        [ConfigurationProperty(ZendeskLoginName, IsRequired = true)]
        public string ZendeskLoginPropery
        {
            // Holds the encoded login exactly as written in the file; ZendeskLogin returns the
            // decoded form.
            get { return (string)this[ZendeskLoginName]; }
            set { this[ZendeskLoginName] = value; }
        }

        /// <summary>
        ///     Gets or sets zendesk password.
        /// </summary>
        [ConfigurationProperty(ZendeskPasswordName, IsRequired = true)]
        public string ZendeskPasswordProperty
        {
            get { return (string)this[ZendeskPasswordName]; }
            set { this[ZendeskPasswordName] = value; }
        }

        /// <summary>
        ///     Gets or sets Zendesk Api Url.
        /// </summary>
        [ConfigurationProperty(ZendeskApiUrlName, IsRequired = true)]
        public string ZendeskApiUrl
        {
            // Unlike the two credentials, the API URL is returned as stored, without decoding.
            get { return (string)this[ZendeskApiUrlName]; }
            set { this[ZendeskApiUrlName] = value; }
        }
    }
}
