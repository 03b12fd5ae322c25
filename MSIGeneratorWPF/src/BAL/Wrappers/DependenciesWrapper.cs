/*
 * Checks the minimum and tested maximum versions of every target device family in the diff model's
 * AppX dependencies, then shows the failures as errors on one validation field and keeps them as
 * messages. ValidateAllWrapperValidation has to run before ProceedValidate, which copies only the
 * messages kept from the last validation run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using BusinessLayer.DiffModel;
using MSIGeneratorWPF.BAL.ValidationRules;
using VALVINEX.Common.UI.Dialogs.Helpers;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The AppX package dependencies (target device families) and their validation: each family's minimum and
    /// tested maximum version must be a valid version.
    /// </summary>
    public class DependenciesWrapper : BasicWrapper
    {
        /// <summary>
        /// One static rule array serves both version fields of every family.
        /// </summary>
        private static readonly ValidationRule[] VersionRules = { new VersionValidationRule() };
        private readonly DiffFile model;
        /// <summary>
        /// Holds the messages from the last validation run; ProceedValidate reads them.
        /// </summary>
        private readonly List<PropertyValidationMessage> messages = new List<PropertyValidationMessage>();

        public DependenciesWrapper(DiffFile model)
        {
            this.model = model;
        }

        public ValidationFieldModel AllWrapperValidation { get; } = new ValidationFieldModel();

        public void ValidateAllWrapperValidation()
        {
            // Both lists are cleared first, so a rerun replaces the earlier results rather than
            // adding duplicates.
            AllWrapperValidation.ClearErrors();
            messages.Clear();
            foreach (var family in model.AppXProperties.Dependencies.TargetDeviceFamily)
            {
                // Each check is labelled with the family name and field, such as "FamilyName
                // MinVersion", so failures from different families can be told apart.
                ValidationHelper.IsPropertyValid(family.MinVersion, VersionRules, family.FamilyName + " MinVersion", messages);
                ValidationHelper.IsPropertyValid(family.MaxVersionTested, VersionRules, family.FamilyName + " MaxVersionTested", messages);
            }
            messages.ForEach(message => AllWrapperValidation.AddError(message.ToString()));
        }

        public void ProceedValidate(List<PropertyValidationMessage> errors, string prefix)
        {
            // Adds new messages with the prefix put in front of each property name, leaving the
            // stored messages unchanged.
            errors.AddRange(messages.Select(message => new PropertyValidationMessage(prefix + message.PropertyName, message.Message)));
        }
    }
}
