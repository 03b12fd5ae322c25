/*
 * Supplies WPF validation rule lists for the APPX package and shortcut fields, plus a check of a
 * logo file. Each public list property builds a fresh BindingList of BindedValidationRule objects
 * that wrap the private check methods. Every check takes the bound value as object and reads it
 * with an "as string" cast, so a non-string value is treated as null. A check returns either a
 * failing ValidationResult with a message, mostly localized text from Messages, or a passing one.
 * Regex rules go through CheckRegExExpression, which first runs Preprocess to anchor the pattern
 * at both ends and to rewrite the escapes listed in c_map. ValidateLogoPath stands apart and
 * checks a logo file's path, existence, size and pixel dimensions.
 */
namespace MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.DiffModel.AppV;
    using MSIGeneratorWPF.BAL.ValidationRules;
    using VALVINEX.Common.Logging;
    using ZetaLongPaths;

    /// <summary>
    /// Holds no instance state; the only shared data are the constants and the read-only c_map
    /// table, so no call order or setup is needed.
    /// </summary>
    public static class AppxValidationHelper
    {
        /// <summary>
        /// Upper bound in characters shared by several name and path fields and by
        /// ValidateLogoPath; a 257-character value fails.
        /// </summary>
        private const int maxPathLength = 256;
        /// <summary>
        /// 200 × 1024 = 204800 bytes, so a 300 KB file (307200 bytes) fails while one of exactly
        /// 204800 bytes passes.
        /// </summary>
        private const long maxFileLength = 204800; // 200 KBytes
        /// <summary>
        /// Applied separately to the logo's width and to its height.
        /// </summary>
        private const int maxPixelResolution = 1024; // 1024 pix

        /// <summary>
        /// Every getter in this class builds a new list on each access, so a list handed to one
        /// control is never the same instance as another's. Here the value must be non-empty, at
        /// most 256 characters, and without a leading or trailing space.
        /// </summary>
        public static BindingList<ValidationRule> PackageDisplayNameValidationRules
        {
            get { return new BindingList<ValidationRule> 
            { 
                new BindedValidationRule(ChecknotEmpty),
                new BindedValidationRule(input => CheckLength(input, AppxValidationHelper.maxPathLength)),
                new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
            }; }
        }

        /// <summary>
        /// Same rules as the package display name, plus ValidateApplicationNameRestrictedValues,
        /// which rejects two reserved names.
        /// </summary>
        public static BindingList<ValidationRule> DisplayNameValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, AppxValidationHelper.maxPathLength)),
                    new BindedValidationRule(ValidateApplicationNameRestrictedValues),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        /// <summary>
        /// Preprocess turns the pattern into ^[^\x01-\x1f]+$, so the whole text must be at least
        /// one character long with no code point from 0x01 to 0x1F. CheckForSpecialSymbols gives
        /// tab, CR and LF their own message.
        /// </summary>
        public static BindingList<ValidationRule> DecsriptionValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, 2048)),
                    new BindedValidationRule(input => CheckRegExExpression(input, "[^\\x01-\\x1f]+", "Should be a string between 1 and 2048 characters in length that cannot include characters such as tabs, carriage returns, and line feeds.")),
                    new BindedValidationRule(CheckForSpecialSymbols),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        /// <summary>
        /// No emptiness rule: null or empty passes both checks, and only more than 40 characters or
        /// an edge space fails.
        /// </summary>
        public static BindingList<ValidationRule> ShortNameValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(input => CheckLength(input, 40)),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        /// <summary>
        /// Path must be non-empty, at most 256 characters, and free of the symbols listed in
        /// ValidateApplicationExecutablePathRestrictedValues.
        /// </summary>
        public static BindingList<ValidationRule> ExecutableValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>()
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, AppxValidationHelper.maxPathLength)),
                    new BindedValidationRule(ValidateApplicationExecutablePathRestrictedValues)
                };
            }
        }

        public static BindingList<ValidationRule> PackageDescriptionValidationRules
        {
            get
            {
                // Optional text: there is no ChecknotEmpty, and an empty value is turned into null
                // before the regex rule because CheckRegExExpression passes null, while "" would
                // fail the anchored pattern that needs at least one character.
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(input => CheckLength(input, 2048)),
                    new BindedValidationRule(CheckForSpecialSymbols),
                    new BindedValidationRule(input => CheckRegExExpression(string.IsNullOrEmpty(input?.ToString()) ? null : input, "[^\\x01-\\x1f]+", "Should be a string between 1 and 2048 characters in length that cannot include characters such as tabs, carriage returns, and line feeds.")),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        /// <summary>
        /// Only the name text is checked; the file itself is not opened here.
        /// </summary>
        public static BindingList<ValidationRule> PackageCertificateFileNameValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, AppxValidationHelper.maxPathLength)),
                };
            }
        }

        public static BindingList<ValidationRule> PackageCertificatePasswordValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty)
                };
            }
        }

        public static BindingList<ValidationRule> PackageSelfCignedCertificatePasswordValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty)
                };
            }
        }

        /// <summary>
        /// Allows 3 to 50 characters, with no period at the end. After anchoring, [^_ ]+ forbids
        /// underscores and spaces, and [-_. A-Za-z0-9]+ allows only ASCII letters, digits, dash,
        /// underscore, period and space. Together they leave letters, digits, dash and period. For
        /// example, "My.App-1" passes and "My_App" fails the first pattern. The reserved-name check
        /// is delegated to ApplicationModelHelper.
        /// </summary>
        public static BindingList<ValidationRule> PackageNameValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>()
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, 50)),
                    new BindedValidationRule(input => CheckMinLength(input, 3)),
                    new BindedValidationRule(input => NotEndsWith(input, ".", Messages.GetText("ValidataionMessage_ValueCouldNotEndWithPeriod"))),
                    new BindedValidationRule(input => CheckRegExExpression(input, "[^_ ]+", "Must consist only of alpha-numeric, period, and dash characters.")),
                    new BindedValidationRule(input => CheckRegExExpression(input, "[-_. A-Za-z0-9]+", "Must consist only of alpha-numeric, period, and dash characters.")),
                    new BindedValidationRule(RestrictedPackageName),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        public static BindingList<ValidationRule> PackageVersionValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckRegExExpression(input, @"^[0-9\.]+$", Messages.GetText("ValidataionMessage_Version_Numeric"))),
                    new BindedValidationRule(CheckNotBeginWithZero),
                    new BindedValidationRule(input => CheckRegExExpression(input, @"(0|[1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])(\.(0|[1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])){3}", Messages.GetText("ValidataionMessage_AppxPackageVersion"))),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        private static ValidationResult CheckNotBeginWithZero(object value)
        {
            var input = value as string;
            if (string.IsNullOrEmpty(input))
            {
                return ValidationResult.ValidResult;
            }

            foreach (var item in input.Split('.'))
            {
                if (item.Length > 1 && item[0] == '0')
                {
                    return new ValidationResult(false, Messages.GetText("ValidataionMessage_NotBeginWithZero"));
                }
            }

            return ValidationResult.ValidResult;
        }

        /// <summary>
        /// The value must be non-empty, at most 2084 characters long, and end in a slash or
        /// backslash.
        /// </summary>
        public static BindingList<ValidationRule> UrlValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>()
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, 2084)),
                    new BindedValidationRule(input => EndsWithSlash(input)),
                };
            }
        }

        private static ValidationResult EndsWithSlash(object input)
        {
            var validationString = input as string;
            validationString = validationString?.Trim();
            if ((validationString != null && (!validationString.EndsWith(@"\")) && (!validationString.EndsWith(@"/"))))
            {
                return new ValidationResult(false, Messages.GetText("UriNoSlashAtEndError"));
            }

            return ValidationResult.ValidResult;
        }

        /// <summary>
        /// The value must be non-empty, at most 8192 characters, and as a whole a list of KEY=value
        /// pairs separated by comma and space. KEY is one of the listed names or OID. followed by
        /// dotted numbers. The value is text without , + = ' &lt; &gt; # ; or a quoted '...'
        /// string. "CN=Test, O=Sample" matches, and "CN=A,O=B" fails because the separator must be
        /// ", ".
        /// </summary>
        public static BindingList<ValidationRule> PackagePublisherValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty),
                    new BindedValidationRule(input => CheckLength(input, 8192)),
                    new BindedValidationRule(input => CheckRegExExpression(input, @"(CN|L|O|OU|E|C|S|STREET|T|G|I|SN|DC|SERIALNUMBER|(OID\.(0|[1-9][0-9]*)(\.(0|[1-9][0-9]*))+))=(([^,+=\'<>#;])+|\'.*\')(, ((CN|L|O|OU|E|C|S|STREET|T|G|I|SN|DC|SERIALNUMBER|(OID\.(0|[1-9][0-9]*)(\.(0|[1-9][0-9]*))+))=(([^,+=\'<>#;])+|\'.*\')))*", Messages.GetText("ValidataionMessage_AppxPackagePublisher"))),
                    new BindedValidationRule(input => CheckStartsOrEndsWithSpace(input))
                };
            }
        }

        /// <summary>
        /// Uses the same publisher pattern, but null or empty skips the regex and passes, so the
        /// field may be left blank.
        /// </summary>
        public static BindingList<ValidationRule> PackagePublisherEmptyValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(input => CheckLength(input, 8192)),
                    new BindedValidationRule(input => string.IsNullOrEmpty((string)input) ? ValidationResult.ValidResult : CheckRegExExpression(input, @"(CN|L|O|OU|E|C|S|STREET|T|G|I|SN|DC|SERIALNUMBER|(OID\.(0|[1-9][0-9]*)(\.(0|[1-9][0-9]*))+))=(([^,+=\'<>#;])+|\'.*\')(, ((CN|L|O|OU|E|C|S|STREET|T|G|I|SN|DC|SERIALNUMBER|(OID\.(0|[1-9][0-9]*)(\.(0|[1-9][0-9]*))+))=(([^,+=\'<>#;])+|\'.*\')))*", Messages.GetText("ValidataionMessage_AppxPackagePublisher")))
                };
            }
        }

        /// <summary>
        /// Only requires a non-empty value; whether the folder exists is not checked here.
        /// </summary>
        public static BindingList<ValidationRule> PackageFolderValidationRules
        {
            get
            {
                return new BindingList<ValidationRule>
                {
                    new BindedValidationRule(ChecknotEmpty)
                };
            }
        }

        private static ValidationResult ValidateFileName(object value)
        {
            var input = value as string;
            if (string.IsNullOrEmpty(input))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_ValueCouldNotBeEmpty"));
            }

            if (input.Any(ch => Path.GetInvalidFileNameChars().Contains(ch)))
            {
                return new ValidationResult(false, Messages.GetText("FileNameInvalidCharsWarningToolTip"));
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Null or empty fails with the generic empty-value text, not the caller's message.
        /// Otherwise it fails with message when the text ends with restrictedSymbol, so "abc."
        /// fails for ".".
        /// </summary>
        private static ValidationResult NotEndsWith(object value, string restrictedSymbol, string message)
        {
            var input = value as string;
            if (string.IsNullOrEmpty(input))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_ValueCouldNotBeEmpty"));
            }

            if (input.EndsWith(restrictedSymbol))
            {
                return new ValidationResult(false, message);
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Empty input fails here as well. Otherwise the verdict comes from
        /// ApplicationModelHelper.CheckReservedSymbols, where false means the name is rejected.
        /// </summary>
        private static ValidationResult RestrictedPackageName(object value)
        {
            var input = value as string;
            if (string.IsNullOrEmpty(input))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_ValueCouldNotBeEmpty"));
            }

            if (!ApplicationModelHelper.CheckReservedSymbols(input))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_AppxPackageNameRestrictions"));
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Rejects &lt; &gt; " | ? *, while colon and backslash stay allowed, so "C:\App\run.exe"
        /// passes. Null or empty passes, leaving emptiness to ChecknotEmpty.
        /// </summary>
        private static ValidationResult ValidateApplicationExecutablePathRestrictedValues(object value)
        {
            string input = value as string;
            if (!string.IsNullOrEmpty(input))
            {
                if (input.Contains(@"<") || input.Contains(@">") || input.Contains(@"""") || input.Contains(@"|") || input.Contains(@"?") || input.Contains(@"*"))
                {
                    return new ValidationResult(false, Messages.GetText("AppxExecutableValidationRestrictedSymbolsMessage"));
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Rejects the two names in any letter case, so "nouientrypoints" fails. Longer names that
        /// only contain them, such as "NoUIEntryPoints2", pass.
        /// </summary>
        private static ValidationResult ValidateApplicationNameRestrictedValues(object value)
        {
            string input = value as string;
            if (!string.IsNullOrEmpty(input))
            {
                if (string.Equals(input, "NoUIEntryPoints-DesignMode", StringComparison.InvariantCultureIgnoreCase) || string.Equals(input, "NoUIEntryPoints", StringComparison.InvariantCultureIgnoreCase))
                {
                    return new ValidationResult(false, Messages.GetText("ValidataionMessage_AppxApplicationNameRestictedValues"));
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// A non-string value becomes null through the as cast and therefore fails like an empty
        /// string.
        /// </summary>
        public static ValidationResult ChecknotEmpty(object value)
        {
            var input = value as string;
            if (string.IsNullOrEmpty(input))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_ValueCouldNotBeEmpty"));
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Null fails, but an empty string passes because Any finds no offending character.
        /// </summary>
        public static ValidationResult OnlyNumericCharactersAndDots(object value)
        {
            string input = value as string;
            if (input == null ||
                input.Any(ch => !char.IsDigit(ch) && ch != '.'))
            {
                return new ValidationResult(false, Messages.GetText("ValueContainNumericsAndDots"));
            }

            return ValidationResult.ValidResult;
        }

        /// <summary>
        /// RemoveEmptyEntries drops the empty segment in "1..2". A segment fails when it starts
        /// with "0" and is not exactly "0", so "1.00.2" fails.
        /// </summary>
        public static ValidationResult VersionNotBeginWithZero(object value)
        {
            string[] revisions = (value as string).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rev in revisions)
            {
                if (rev.StartsWith("0") && !rev.Equals("0"))
                {
                    return new ValidationResult(false, Messages.GetText("VersionMustNotBeginWithZero"));
                }
            }

            return ValidationResult.ValidResult;
        }

        /// <summary>
        /// Only the space character counts here, so a leading tab is not caught. Null passes.
        /// </summary>
        private static ValidationResult CheckStartsOrEndsWithSpace(object value)
        {
            string input = value as string;
            if (input != null)
            {
                if (input.StartsWith(" ") || input.EndsWith(" "))
                {
                    return new ValidationResult(false, Messages.GetText("WhiteSpaceOnBeginOrEndValidationError"));
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Null or non-string passes. The limit is inserted into the localized message, so
        /// CheckLength(x, 40) reports 40.
        /// </summary>
        private static ValidationResult CheckLength(object value, int maxLength)
        {
            string input = value as string;
            if (input != null)
            {
                if (input.Length > maxLength)
                {
                    return new ValidationResult(false, string.Format(Messages.GetText("ValidataionMessage_MaxLength"), maxLength));
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Null passes, but an empty string has length 0 and fails. With a minimum of 3, "ab" fails
        /// and "abc" passes.
        /// </summary>
        private static ValidationResult CheckMinLength(object value, int minLength)
        {
            string input = value as string;
            if (input != null)
            {
                if (input.Length < minLength)
                {
                    return new ValidationResult(false, string.Format(Messages.GetText("ValidataionMessage_MinLength"), minLength));
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Null passes; any other value is matched through ToString. Preprocess rebuilds the
        /// pattern on every call and adds ^ and $, so the pattern must match the entire text, not
        /// just a part of it.
        /// </summary>
        public static ValidationResult CheckRegExExpression(object value, string expression, string errorMessage)
        {
            if (value != null)
            {
                string pattern = AppxValidationHelper.Preprocess(expression);
                if (!Regex.IsMatch(value.ToString(), pattern))
                {
                    return new ValidationResult(false, errorMessage);
                }
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Only tab, carriage return and line feed are rejected; other control characters pass here
        /// and are left to the description regex.
        /// </summary>
        private static ValidationResult CheckForSpecialSymbols(object value)
        {
            string input = value as string;
            if (input != null
                && (input.Contains('\t') || input.Contains('\r') || input.Contains('\n')))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_CharsRestriction"));
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Validation of package logo file.
        /// </summary>
        /// <param name="path">Path to logo file.</param>
        /// <param name="isMandatory">Indicates if logo is required to be specified e.g. as it is required when all three logos are used.</param>
        /// <returns>Returns ValidResult if logo passes validation, otherwise provides localization text to fail message.</returns>
        public static ValidationResult ValidateLogoPath(string path, bool isMandatory)
        {
            // Exceptions not caught by the inner NotSupportedException handler end in the outer
            // catch. It logs them and returns a message built from the path.
            try
            {
                bool exists;
                int pixelWidth;
                int pixelHeight;
                long fileLength;

                // An empty path fails only when the caller marks the logo as mandatory.
                if (string.IsNullOrEmpty(path))
                {
                    return isMandatory 
                        ? new ValidationResult(false, Messages.GetText("AppLogoControl_LogoMustBeSet")) 
                        : ValidationResult.ValidResult;
                }
                // Checked before the file system is touched.
                if (path.Length > maxPathLength)
                {
                    return new ValidationResult(false, Messages.GetText("AppLogoControl_TooLongPathMessage"));    // exceeded
                }

                // File tests
                exists = new ZlpFileInfo(path).Exists;
                // Existence is tested through ZlpFileInfo from ZetaLongPaths before the file is
                // opened with a plain FileStream.
                if (exists != true)
                {
                    return new ValidationResult(false, Messages.GetText("AppLogoControl_LogoFileAbsenceMessage")); // file does not exist
                }

                // format tests 
                try
                {
                    // Width and height are read inside the using block because the frame is
                    // created with delayed creation and no caching, so it depends on the open
                    // stream.
                    using (FileStream logoStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        // BitmapFrame.Create throws NotSupportedException for data it cannot
                        // decode, and the inner catch turns that into the format message.
                        BitmapFrame logoFrame = BitmapFrame.Create(logoStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        // Size comes from the open stream; a 204801-byte file already fails.
                        fileLength = logoStream.Length;
                        if (fileLength > maxFileLength)
                        {
                            // file is too big
                            return new ValidationResult(false, Messages.GetText("AppLogoControl_TooLongFileMessage"));    
                        }
                        pixelHeight = logoFrame.PixelHeight;
                        pixelWidth = logoFrame.PixelWidth;
                        // Each side is tested on its own: 1024×1024 passes, and 1025×10 fails.
                        if (pixelHeight > maxPixelResolution || pixelWidth > maxPixelResolution)
                        {
                            // file resolution (1024х1024 pixels max).
                            return new ValidationResult(false, Messages.GetText("AppLogoControl_ResolutionTooBigMessage"));
                        }
                        return ValidationResult.ValidResult;
                    }
                }
                catch (NotSupportedException nsex)
                {
                    Logger.Log(LogLevel.WARN, nsex, $"File '{path}' has unsupported format!");  // file has bad or unsuported format.
                    return new ValidationResult(false, Messages.GetText("AppLogoControl_ErrorFormat"));                    
                }

            }
            catch (Exception ex)
            {
                // This text is built here rather than taken from Messages, so it is returned
                // without localization.
                string message = $"An error occured during '{path}' file validation!";
                Logger.Log(LogLevel.ERROR, ex, message);
                return new ValidationResult(false, message);
            }
        }

        /// <summary>
        /// Replacing special symbols.
        /// </summary>
        /// <param name="pattern"></param>
        /// <returns></returns>
        public static string Preprocess(string pattern)
        {
            // Wraps the pattern in ^ and $ and swaps each escape found in c_map for its
            // replacement, copying all other text unchanged in runs. For \d+\., the \d at index 0
            // matches and nothing before it is copied. Its replacement is appended and BaseIndex
            // moves to 2. The later \. has no map entry, and the tail +\. is copied, giving
            // ^\p{_xmlD}+\.$.
            StringBuilder sb = new StringBuilder();

            // put the starting anchor.
            sb.Append("^");

            char[] pCharArray = pattern.ToCharArray();
            int pLength = pattern.Length;
            int BaseIndex = 0;
            // Stops one short of the end because each test reads pCharArray[i + 1]. A lone
            // trailing backslash is left alone and copied by the tail step.
            for (int i = 0; i < pLength - 1; i++)
            {
                if (pCharArray[i] == '\\')
                {
                    // Skipping the second backslash stops \\d from being read as an escape, so a
                    // literal backslash followed by d is copied unchanged.
                    if (pCharArray[i + 1] == '\\')
                    {
                        // escaped backslash.
                        i++;
                    }
                    else
                    {
                        char ch = pCharArray[i + 1];
                        // Linear search of the eight entries. An escape not in the table, such as
                        // \x or \., leaves the loop with no change and is copied later with the
                        // surrounding text.
                        for (int j = 0; j < AppxValidationHelper.c_map.Length; j++)
                        {
                            if (AppxValidationHelper.c_map[j].match == ch)
                            {
                                // Flushes the untouched text between the previous replacement and
                                // this backslash before the substitute is appended.
                                if (BaseIndex < i)
                                {
                                    sb.Append(pCharArray, BaseIndex, i - BaseIndex);
                                }

                                sb.Append(AppxValidationHelper.c_map[j].replacement);

                                i++;                    // Advance past both characters  
                                // BaseIndex marks the first character not yet copied; it now
                                // points past the escape letter.
                                BaseIndex = i + 1;

                                break;
                            }
                        }
                    }
                }
            }

            // Copies everything after the last replacement, or the whole pattern when nothing was
            // replaced.
            if (BaseIndex < pLength)
            {
                sb.Append(pCharArray, BaseIndex, pLength - BaseIndex);
            }

            // put the ending anchor.
            sb.Append("$");

            return sb.ToString();
        }
        
        // Map escape character -> replacement expression.
        struct Map
        {
            internal Map(char m, string r)
            {
                this.match = m;
                this.replacement = r;
            }

            /// <summary>
            /// match is the letter looked for after a backslash; replacement is the text written in
            /// place of both characters.
            /// </summary>
            internal char match;
            internal string replacement;
        }

        /// <summary>
        /// Lowercase letters map to \p{...} classes and their uppercase forms to the negated
        /// \P{...} classes of the same names.
        /// </summary>
        private static readonly Map[] c_map = new Map[]
            {
                new Map('c', @"\p{_xmlC}"),
                new Map('C', @"\P{_xmlC}"),

                new Map('d', @"\p{_xmlD}"),
                new Map('D', @"\P{_xmlD}"),

                new Map('i', @"\p{_xmlI}"),
                new Map('I', @"\P{_xmlI}"),

                new Map('w', @"\p{_xmlW}"),
                new Map('W', @"\P{_xmlW}")
            };
    }
}
