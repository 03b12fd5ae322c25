/*
 * Checks a package model before it is built and reports problems through two channels.
 * Package-level fields, signing settings, dependencies and the package logo go into one error
 * list, which is shown in a single dialog at the end. Each included app's fields and logos are
 * checked one by one, and every failure is sent as an error log event through the messenger and
 * clears a shared flag passed by ref. The result is false when no app is included, when the error
 * list is not empty, or when any app check failed.
 */
using BusinessLayer.DiffModel;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.UI;
using VALVINEX.Common.UI.Dialogs.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab;
using MSIGeneratorWPF.BAL.Wrappers;
using BusinessLayer.Common.Events;

namespace MSIGeneratorWPF.BAL.DataModels
{
    // This class contains the validation rules for the app package model
    internal static class AppxModelValidationHelper
    {
        /// <summary>
        /// The result is true only if no package-level error was collected and every included app
        /// passed all its checks. A missing or fully excluded app list ends the check early.
        /// </summary>
        public static bool ValidateModel(DiffFile model)
        {
            // Only the per-app helpers clear this flag, through their ref parameter. Package-level
            // problems affect the result through the error list instead.
            bool fullCheckresult = true;
            // Each package-level check is given this list to add to, so all such problems are
            // shown together in one dialog.
            var errors = new List<PropertyValidationMessage>();
            // Application properties
            ValidationHelper.IsPropertyValid(model.AppXProperties.AppDisplayName, AppxValidationHelper.PackageDisplayNameValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AppvX_DisplayName"), errors);
            ValidationHelper.IsPropertyValid(model.AppXProperties.PublisherDisplayName, AppxValidationHelper.PackageDisplayNameValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("Uwp_PublisherDisplayName"), errors);
            ValidationHelper.IsPropertyValid(model.AppXProperties.AppDescription, AppxValidationHelper.PackageDescriptionValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("Uwp_Description"), errors);

            // Sign application
            if (model.AppXProperties.ToSign && model.AppXProperties.IsSignatureProvided)
            {
                // The certificate file and its password are checked only when signing with a
                // provided certificate.
                ValidationHelper.IsPropertyValid(model.AppXProperties.CertificateFilePath, AppxValidationHelper.PackageCertificateFileNameValidationRules,
                    "Signature -> Certificate file", errors);
                ValidationHelper.IsPropertyValid(model.AppXProperties.CertificatePassword, AppxValidationHelper.PackageCertificatePasswordValidationRules,
                    "Signature -> Certificate pasword", errors);
            }

            // If we need to sign and we want sign application using SelfSigned certificate
            if (model.AppXProperties.ToSign && !model.AppXProperties.IsSignatureProvided)
            {
                // The self-signed password uses the same rule set as a provided certificate
                // password, and its error has the same label.
                ValidationHelper.IsPropertyValid(model.AppXProperties.SelfSignedCertificatePassword,
                    AppxValidationHelper.PackageCertificatePasswordValidationRules,
                    "Signature -> Certificate pasword", errors);
            }

            // Depedencies validation: Controlled by wrapper
            var depWrapper = new DependenciesWrapper(model);
            // This must run before HasError is read on the next line.
            depWrapper.ValidateAllWrapperValidation();

            if (depWrapper.AllWrapperValidation.HasError)
            {
                // The translated section name plus " -> " is passed as the prefix for the
                // dependency errors added to the list.
                depWrapper.ProceedValidate(errors,
                    TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("MSIX_Dependencies") + " -> ");
            }

            // Xml app properties
            ValidationHelper.IsPropertyValid(model.AppXProperties.AppName, AppxValidationHelper.PackageNameValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AppvX_Name"), errors);
            ValidationHelper.IsPropertyValid(model.AppXProperties.Version, AppxValidationHelper.PackageVersionValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AppX_Version"), errors);
            ValidationHelper.IsPropertyValid(model.AppXProperties.Publisher, AppxValidationHelper.PackagePublisherValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AppX_Publisher"), errors);
            ValidationHelper.IsPropertyValid(model.AppXProperties.AppvXPackageFolder, AppxValidationHelper.PackageFolderValidationRules,
                TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("AppX_Projectfolder"), errors);
            // ValidateLogoPath returns a single ValidationResult rather than a rule set, so its
            // result is added to the list directly.
            AddValidationResultToErrorList(AppxValidationHelper.ValidateLogoPath(model.AppXProperties.Scale100LogoSettings.LogoFilePath, true),
                "Application logo (50x50)", errors);

            // Applications validation
            if (model.AppXProperties?.Applications == null
                || !model.AppXProperties.Applications.Any()
                || model.AppXProperties.Applications.All(a => !a.IsIncluded))
            {
                // This case is sent as a log event and not added to the dialog list.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                    "Package cannot be created without the application. Go to the ‘Shortcuts\\Apps’ tab and include existing or create new UWP app"));

                // This return comes before the dialog at the end, so any errors collected above
                // are not displayed in this case.
                return false;
            }

            // Only applications that are included in the package are checked.
            foreach (var app in model.AppXProperties.Applications)
            {
                // Excluded apps are skipped, so their empty fields never cause errors.
                if (!app.IsIncluded)
                {
                    continue;
                }

                // The {0} placeholder is filled later by CheckValidationResult with the field name
                // and the rule's error text, so braces in the app's path are doubled to keep them
                // literal for string.Format.
                var errorAppString = "Error validating the {0}. Go to the 'Shortcuts\\Apps' -> 'UWP' and fill-in all the required fields for the " +
                    "'" + app.FullPath?.Replace("{", "{{").Replace("}", "}}") + "' app.";

                // Each field stops at its first failing rule, but every field is still checked, so
                // one message is logged for each failing field of each app.
                ValidateProperty("'Display name' field", app.DisplayName,
                    AppxValidationHelper.DisplayNameValidationRules, ref fullCheckresult, errorAppString);
                ValidateProperty("'Description' field", app.Description,
                    AppxValidationHelper.DecsriptionValidationRules, ref fullCheckresult, errorAppString);
                ValidateProperty("'Executable' field", app.FullPath,
                    AppxValidationHelper.ExecutableValidationRules, ref fullCheckresult, errorAppString);
                ValidateProperty("'Short name' field", app.ShortName,
                    AppxValidationHelper.ShortNameValidationRules, ref fullCheckresult, errorAppString);

                // For the app logos, the second argument is true for the 44x44 and 150x150 logos
                // and false for the other three.
                CheckValidationResult(AppxValidationHelper.ValidateLogoPath(app.Scale100LogoSettings.AppListLogo44x44, true),
                    "'App list logo (44x44)' field", ref fullCheckresult, errorAppString);
                CheckValidationResult(AppxValidationHelper.ValidateLogoPath(app.Scale100LogoSettings.SmallLogo71x71, false),
                    "'Small logo (71x71)' field", ref fullCheckresult, errorAppString);
                CheckValidationResult(AppxValidationHelper.ValidateLogoPath(app.Scale100LogoSettings.MediumLogo150x150, true),
                    "'Medium logo (150x150)' field", ref fullCheckresult, errorAppString);
                CheckValidationResult(AppxValidationHelper.ValidateLogoPath(app.Scale100LogoSettings.WideLogo310x150, false),
                    "'Wide logo (310x150)' field", ref fullCheckresult, errorAppString);
                CheckValidationResult(AppxValidationHelper.ValidateLogoPath(app.Scale100LogoSettings.LargeLogo310x310, false),
                    "'Large logo (310x310)' field", ref fullCheckresult, errorAppString);
            }

            // Collected package-level errors make the result false even if every app check passed.
            if (errors.Count > 0)
            {
                CommonDialogService dialogService = new CommonDialogService();
                dialogService.ShowValidationErrorsDialog(errors);
                return false;
            }

            return fullCheckresult;
        }

        /// <summary>
        /// Builds the text "&lt;message&gt; - '&lt;error&gt;'" and, when formatString is given,
        /// puts that text into its {0} slot. For example, the message "'Short name' field" with the
        /// error "Required" becomes "'Short name' field - 'Required'", and then "Error validating
        /// the 'Short name' field - 'Required'. Go to ...". It returns the validity and clears the
        /// shared flag on failure.
        /// </summary>
        private static bool CheckValidationResult(ValidationResult result, string message, ref bool fullCheckresult, string formatString = null)
        {
            if (!result.IsValid)
            {
                // When message is empty, the rule's error content is used on its own.
                var messageToShow = string.IsNullOrEmpty(message) ? result.ErrorContent.ToString() :
                    string.Format(message + " - '" + result.ErrorContent.ToString() + "'");

                if (!string.IsNullOrEmpty(formatString))
                {
                    // The app path was already brace-escaped by the caller, so the only format
                    // item left is this {0}.
                    messageToShow = string.Format(formatString, messageToShow);
                }

                // Failures are logged here and not added to the dialog list.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, messageToShow));
                fullCheckresult = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds one entry, made of the property's display name and the error text, only when the
        /// result is invalid. A valid result leaves the list unchanged.
        /// </summary>
        private static void AddValidationResultToErrorList(System.Windows.Controls.ValidationResult result, string propertyDisplayName,
            List<PropertyValidationMessage> listToFill)
        {
            if (!result.IsValid)
            {
                listToFill.Add(new PropertyValidationMessage(propertyDisplayName, result.ErrorContent.ToString()));
            }
        }

        /// <summary>
        /// Runs the rules in order and returns false at the first one that fails, so at most one
        /// message is logged for each property. It returns true when every rule passes, which
        /// includes an empty rule set.
        /// </summary>
        private static bool ValidateProperty(string propertyName, object valueToCheck, IEnumerable<ValidationRule> rules,
            ref bool fullCheckresult, string formatString = null)
        {
            foreach (var rule in rules)
            {
                // Each rule is validated with the current thread's culture.
                if (!CheckValidationResult(rule.Validate(valueToCheck, System.Threading.Thread.CurrentThread.CurrentCulture), propertyName,
                    ref fullCheckresult, formatString))
                {
                    fullCheckresult = false;
                    return false;
                }
            }

            return true;
        }
    }
}
