/*
 * Exposes a restored licence record as bindable properties for an about or licence view. Dates are
 * formatted as dd/MM/yyyy, and type codes and day counts are turned into localized text; Messages
 * and GeneralConfiguration are both aliases for LicensingContext. SetRestoredLicenseInfo replaces
 * the record and raises PropertyChanged for the stored-value properties. LicenseType,
 * MaintenanceLeft and ValidTo are computed on each read and are not announced. With no record set,
 * most properties fall back to empty strings, DateTime.MinValue, null, zero or false, while
 * IsUnlimited reads true.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Tordadex.VALVINEX.LicenseChecking;
using Messages = VALVINEX.Common.Utils.LicenseChecking.LicensingContext;
using GeneralConfiguration = VALVINEX.Common.Utils.LicenseChecking.LicensingContext;

namespace MSIGeneratorWPF.Licensing
{
    public class LicenseDetails : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every date string property; the static constructor sets '/' as its date
        /// separator, so the '/' in formatString renders as a slash whatever the current culture
        /// is.
        /// </summary>
        private static System.Globalization.DateTimeFormatInfo dateTimeFormatInfo;
        private static string formatString;
        static LicenseDetails()
        {
            dateTimeFormatInfo = new System.Globalization.DateTimeFormatInfo();
            formatString = "dd/MM/yyyy";
            dateTimeFormatInfo = new System.Globalization.DateTimeFormatInfo();
            dateTimeFormatInfo.DateSeparator = "/";
        }

        public LicenseDetails()
        {
        }

        /// <summary>
        /// Raises every notification even when the same record or null is passed, so bound views
        /// always re-read their values.
        /// </summary>
        public void SetRestoredLicenseInfo(RestoredLicenseInfo licenseInfoToSet)
        {
            restoredLicenseInfo = licenseInfoToSet;
            RaisePropertyChanged("OrderId");
            RaisePropertyChanged("LicenseStartDate");
            RaisePropertyChanged("LicenseStartDateString");
            RaisePropertyChanged("IsLicensed");
            RaisePropertyChanged("DaysLeft");
            RaisePropertyChanged("SubscriptionDays");
            RaisePropertyChanged("LicenseEndDate");
            RaisePropertyChanged("LicenseEndDateString");
            RaisePropertyChanged("HolderName");
            RaisePropertyChanged("NumberInOrder");
            RaisePropertyChanged("MaintenanceEndDate");
            RaisePropertyChanged("MaintenanceEndDateString");
            RaisePropertyChanged("IsUnlimited");
        }

        public string LicenseType
        {
            get
            {
                if (restoredLicenseInfo == null)
                {
                    return string.Empty;
                }

                // Integer division of the maintenance span: 365 days gives 1, 700 gives 2, and
                // anything below 350 gives 0, which is shown as 1; only a result above 1 takes the
                // plural key.
                var MaintenanceYear = (MaintenanceEndDate - LicenseStartDate).Days / 350;
                var MaintenanceString = string.Format("{0} {1} {2}", (MaintenanceYear == 0) ? 1 : MaintenanceYear, (MaintenanceYear > 1) ? Messages.GetText("AboutWindowMultipleYear") : Messages.GetText("AboutWindowSingleYear"), Messages.GetText("AboutWindowMaintenance"));
                // Any code other than the strings "1" to "4", including null, falls to the
                // unknown-type text.
                switch (restoredLicenseInfo.LicenseType)
                {
                    case "1":
                        if (!restoredLicenseInfo.LicenseEndDate.HasValue) return Messages.GetText("AboutWindowUnknownLicenseType");
                        // Trial length is rounded to the nearest ten, and a remainder of exactly 5
                        // rounds down: 33 days gives 30, 35 gives 30, 36 gives 40.
                        var days = (restoredLicenseInfo.LicenseEndDate.Value - LicenseStartDate).Days;
                        var remain = days % 10;
                        var trialDays = remain <= 5 ? days - remain : days + 10 - remain;
                        return string.Format("{0}-days trial", trialDays);
                    case "2":
                        return string.Format("{0} ({1})", Messages.GetText("AboutWindowFreelancerLicenseType"), MaintenanceString);
                    case "3":
                        return string.Format("{0} ({1})", Messages.GetText("AboutWindowEnterpriseLicenseType"), MaintenanceString);
                    case "4":
                        return string.Format("{0} ({1})", Messages.GetText("AboutWindowServiceProviderLicenseType"), MaintenanceString);
                    default:
                        return Messages.GetText("AboutWindowUnknownLicenseType");
                }
            }
        }

        public string MaintenanceLeft
        {
            get
            {
                if (IsUnlimited)
                {
                    // A TimeLeft of 1, 0 or less uses the singular day text.
                    var TimeLeft = (MaintenanceEndDate - GeneralConfiguration.DateForLicensing).Days;
                    return
                        $"{TimeLeft} {((TimeLeft > 1) ? Messages.GetText("AboutWindowMultipleDays") : Messages.GetText("AboutWindowSingleDay"))}";
                }
                return string.Empty;
            }
        }

        public string ValidTo
        {
            get
            {
                if (!IsUnlimited)
                {
                    // Value is present here because IsUnlimited is false only when a record with
                    // an end date is set; the result is the end date followed by the day count and
                    // the "left" text in brackets.
                    var TimeLeft = (LicenseEndDate.Value - GeneralConfiguration.DateForLicensing).Days;
                    return $"{LicenseEndDateString} ({TimeLeft} " +
                           $"{((TimeLeft > 1) ? Messages.GetText("AboutWindowMultipleDays") : Messages.GetText("AboutWindowSingleDay"))} {Messages.GetText("AboutWindowLeftMessage")})";
                }
                return string.Empty;
            }
        }

        private RestoredLicenseInfo restoredLicenseInfo;

        public string OrderId
        {
            get { return restoredLicenseInfo?.OrderId ?? string.Empty; }
        }

        public DateTime LicenseStartDate
        {
            get { return restoredLicenseInfo?.LicenseStartDate ?? DateTime.MinValue; }
        }

        public string LicenseStartDateString
        {
            // The null-conditional covers only a missing record; LicenseStartDate itself is not
            // nullable, so a set record always yields a formatted date.
            get { return restoredLicenseInfo?.LicenseStartDate.ToString(formatString, dateTimeFormatInfo) ?? string.Empty; }
        }

        public DateTime? LicenseEndDate
        {
            get { return restoredLicenseInfo?.LicenseEndDate; }
        }

        public string LicenseEndDateString
        {
            get { return restoredLicenseInfo?.LicenseEndDate?.ToString(formatString, dateTimeFormatInfo) ?? string.Empty; }
        }

        public string HolderName
        {
            get
            {
                var nameBuilder = new StringBuilder();
                // Missing parts become empty strings, so with no record the result is " ( )".
                nameBuilder.Append(restoredLicenseInfo?.HolderOrganizationName ?? string.Empty).Append(" (").
                    Append(restoredLicenseInfo?.HolderFirstName ?? string.Empty).Append(" ").
                    Append(restoredLicenseInfo?.HolderLastName ?? string.Empty).Append(")");

                var result = nameBuilder.ToString();

                // Names of up to 50 characters are returned whole; longer ones keep their first 50
                // characters plus "...", giving at most 53.
                if (result.Length <= MaxNameLength)
                {
                    return result;
                }
                return result.Substring(0, MaxNameLength) + "...";
            }
        }

        private const int MaxNameLength = 50;

        public DateTime MaintenanceEndDate
        {
            get { return restoredLicenseInfo?.MaintenanceEndDate ?? DateTime.MinValue; }
        }
        public string MaintenanceEndDateString
        {
            get
            {
                return restoredLicenseInfo?.MaintenanceEndDate.ToString(formatString, dateTimeFormatInfo) ?? string.Empty;
            }
        }
        public bool IsUnlimited
        {
            // True both when the record has no end date and when no record is set, because the
            // null-conditional turns the whole comparison into null == null.
            get { return restoredLicenseInfo?.LicenseEndDate == null; }
        }

        public int SubscriptionDays
        {
            get
            {
                // Measures the maintenance span rather than the licence span; a start and
                // maintenance end 365 days apart gives 365.
                return restoredLicenseInfo != null ? (MaintenanceEndDate - LicenseStartDate).Days : 0;
            }
        }

        public bool IsLicensed
        {
            get { return restoredLicenseInfo != null; }
        }

        /// <summary>
        /// Set while the licence form is shown at start; the editor shows its main window when it closes.
        /// </summary>
        public bool IsShowingOnStart { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public int DaysLeft
        {
            get
            {
                // Counts days from DateForLicensing to the maintenance end, so the value goes
                // negative once that end has passed.
                return restoredLicenseInfo != null ? (MaintenanceEndDate - GeneralConfiguration.DateForLicensing).Days : 0;
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
