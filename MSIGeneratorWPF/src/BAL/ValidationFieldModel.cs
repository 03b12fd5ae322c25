/*
 * Collects error and warning messages for one field, either by running WPF ValidationRule sets
 * against a value or by merging the messages of other models. Message lists are created lazily and
 * set back to null on clear, so the Has and count properties read the backing fields without
 * allocating. ErrorMessage joins distinct errors and then distinct warnings, one per line, while
 * WarningMessage holds warnings only. Adding, validating and clearing raise PropertyChanged for
 * the derived properties a view binds to, though ValidateField on its own does not.
 */
using BusinessLayer.Common.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// Класс, описывающий поле, которое будет проходить валидацию.<br/>
    /// Может содержать ошибки (Errors) или предупреждения (Warnings).
    /// </summary>
    public class ValidationFieldModel : INotifyPropertyChanged
    {
        private ValidationRule[] errorValidationRules;
        private ValidationRule[] warningValidationRules;

        /// <summary>
        /// Null means no messages; a list is created on the first add through ValidationErrors or
        /// ValidationWarnings.
        /// </summary>
        private List<String> validationErrors;
        private List<String> validationWarnings;

        public ValidationFieldModel() { }
        /// <summary>
        /// Создает новый объект ValidationFieldModel с указанными правилам валидации
        /// </summary>
        /// <param name="errorValidationRules">Правила валидации по возникновению ошибок</param>
        /// <param name="warningValidationRules">Правила валидации по возникновению предупреждений</param>
        public ValidationFieldModel(ValidationRule[] errorValidationRules, ValidationRule[] warningValidationRules)
        {
            this.errorValidationRules = errorValidationRules;
            this.warningValidationRules = warningValidationRules;
        }
        /// <summary>
        /// Создает новый объект ValidationFieldModel с указанными правилам валидации и проводит валидацию для переданного значения
        /// </summary>
        /// <param name="value">Проверяемое значение</param>
        /// <param name="errorValidationRules">Правила валидации по возникновению ошибок</param>
        /// <param name="warningValidationRules">Правила валидации по возникновению предупреждений</param>
        public ValidationFieldModel(Object value, ValidationRule[] errorValidationRules = null, ValidationRule[] warningValidationRules = null) : this(errorValidationRules, warningValidationRules)
        {
            // With both rule sets left null, Validate only clears and notifies, so the model
            // starts with no messages.
            Validate(value);
        }


        protected List<String> ValidationErrors => validationErrors ?? (validationErrors = new List<String>());
        protected List<String> ValidationWarnings => validationWarnings ?? (validationWarnings = new List<String>());
        /// <summary>
        /// These read the backing fields rather than the lazy properties, so querying state never
        /// creates an empty list.
        /// </summary>
        public Boolean HasError => validationErrors?.Any() ?? false;
        public Int32 ErrorsCount => validationErrors?.Count ?? 0;
        public Boolean HasWarning => validationWarnings?.Any() ?? false;
        public String ErrorMessage
        {
            get
            {
                // Errors and warnings are deduplicated separately, so a text present in both lists
                // appears twice; errors "A", "A" and warning "B" give "A", a line break, then "B".
                StringBuilder builder = new StringBuilder();
                if (null != validationErrors)
                {
                    validationErrors.Distinct().ForEach(message =>
                    {
                        AddMessage(builder, message);
                    });
                }
                if (null != validationWarnings)
                {
                    validationWarnings.Distinct().ForEach(message =>
                    {
                        AddMessage(builder, message);
                    });
                }

                return builder.ToString();
            }
        }
        public Boolean HasOnlyWarning => (!HasError) && (validationWarnings?.Any() ?? false);
        public String WarningMessage
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                if (null != validationWarnings)
                {
                    validationWarnings.Distinct().ForEach(message =>
                    {
                        AddMessage(builder, message);
                    });
                }
                return builder.ToString();
            }
        }

        public void AddError(String errorMessage)
        {
            ValidationErrors.Add(errorMessage);
            RaisePropertyChangedEvents();
        }
        public void AddWarning(String warningMessage)
        {
            ValidationWarnings.Add(warningMessage);
            RaisePropertyChangedEvents();
        }
        public void Validate(Object value)
        {
            ClearErrors();
            if (null != errorValidationRules)
            {
                // A result counts when it is non-null, invalid and carries ErrorContent; valid
                // results and invalid ones without content add nothing. Rules run in array order
                // with the current culture, and if a rule throws, the messages added so far stay
                // in place.
                foreach (var errorResult in errorValidationRules.Select(rule => rule.Validate(value, CultureInfo.CurrentCulture)).Where(result => (result != default(ValidationResult)) && (!result.IsValid) && (null != result.ErrorContent)))
                {
                    // AddError raises the full set of notifications for each message, and Validate
                    // raises them once more at the end.
                    AddError(errorResult.ErrorContent.ToString());
                }
            }

            if (null != warningValidationRules)
            {
                foreach (var warningResult in warningValidationRules.Select(rule => rule.Validate(value, CultureInfo.CurrentCulture)).Where(result => (result != default(ValidationResult)) && (!result.IsValid) && (null != result.ErrorContent)))
                {
                    AddWarning(warningResult.ErrorContent.ToString());
                }
            }
            RaisePropertyChangedEvents();
        }
        protected virtual void ProceedValidation()
        {
            // Clears both lists like ClearErrors but raises no notifications, so bound views do
            // not learn of the change until something else raises them.
            validationErrors = null;
            validationWarnings = null;
        }


        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        protected void AddMessage(StringBuilder builder, String message)
        {
            // A line break is written before every message except the first, so the text never
            // ends with one.
            if (builder.Length > 0)
                builder.AppendLine();
            builder.Append(message);
        }

        public void ValidateField(ValidationFieldModel validationModel)
        {
            // Checking HasError first means the other model's lazy lists are read only when they
            // hold messages, so no empty list is created on it; messages are appended to this
            // model's existing ones with no clearing and no notification.
            if (validationModel.HasError)
            {
                ValidationErrors.AddRange(validationModel.ValidationErrors);
            }
            if (validationModel.HasWarning)
            {
                ValidationWarnings.AddRange(validationModel.ValidationWarnings);
            }
        }
        public void Validate(ValidationFieldModel[] validationModels)
        {
            // Replaces this model's messages with those of all given models, in array order;
            // duplicates across models stay in the lists and are removed only when the message
            // text is built. A null array throws when enumerated.
            ClearErrors();
            foreach (ValidationFieldModel validationModel in validationModels)
            {
                ValidateField(validationModel);
            }
            RaisePropertyChangedEvents();
        }
        /// <summary>
        /// Очищает все ошибки в модели
        /// </summary>
        public void ClearErrors()
        {
            validationErrors = null;
            validationWarnings = null;
            RaisePropertyChangedEvents();
        }

        public void RaisePropertyChangedEvents()
        {
            // Every derived property here depends on both lists, so any single message change can
            // alter all of them.
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(HasWarning));
            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(HasOnlyWarning));
            OnPropertyChanged(nameof(WarningMessage));
        }
    }
}
