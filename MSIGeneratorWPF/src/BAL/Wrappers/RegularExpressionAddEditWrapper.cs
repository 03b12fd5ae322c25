/*
 * Sets up the add or edit dialog for one filter rule from the state of the pooled rule-list
 * wrapper. The constructor first picks the applied-to names, include or exclude names and default
 * selections for the list's rule kind. If that list has a selected rule, it then overwrites those
 * selections with the rule's stored type, action, target, pattern and description. The three index
 * properties raise change notifications so bound combo boxes follow them. Any exception during
 * setup is logged and leaves the dialog partly filled rather than failing construction.
 */
using System;
using System.ComponentModel;
using BusinessLayer.Common;
using VALVINEX.Common.Logging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Backs the add or edit dialog for filter rules; defaults depend on which rule list opened it.
    /// </summary>
    public class RegularExpressionAddEditWrapper : BasicWrapper
    {
        /// <summary>
        /// Holds a combo-box index, which is an enum value cast to int, not a position chosen
        /// independently of the enum.
        /// </summary>
        private int selectedRegExpType;
        private int selectedAppliedTo;
        private int selectedIncl;
        /// <summary>
        /// Each index setter raises PropertyChanged after storing, so values set in the constructor
        /// reach the bindings too.
        /// </summary>
        public int SelectedRegExpType
        {
            get { return selectedRegExpType; }
            set { selectedRegExpType = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedRegExpType")); }
        }
        public int SelectedAppliedTo
        {
            get { return selectedAppliedTo; }
            set { selectedAppliedTo = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedAppliedTo")); }
        }
        public int SelectedIncl
        {
            get { return selectedIncl; }
            set { selectedIncl = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedIncl")); }
        }
        /// <summary>
        /// Selected indexes are enum values cast to int, so they line up with these names only
        /// while each enum's values run 0, 1, 2 in declaration order.
        /// </summary>
        public String[] RegExpTypes { get { return Enum.GetNames(typeof(RegExpType)); } }
        /// <summary>
        /// Assigned only in the constructor, so these name arrays stay null when no list wrapper is
        /// pooled or its FormType matches no case.
        /// </summary>
        public string[] AppliedToTypes { get; set; }
        public string[] Incl { get; set; }
        /// <summary>
        /// Unlike the index properties, these raise no notification; they are filled only when an
        /// existing rule is being edited.
        /// </summary>
        public string RegExp { get; set; }
        public string Description { get; set; }
        public RegularExpressionAddEditWrapper()
        {
            try
            {
                // The cast yields null both when the form is not pooled and when a different
                // wrapper type is stored under that name, and either way every index stays 0.
                var listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
                if (listWrapper != null)
                {
                    // For example, a Shortcuts list with nothing selected ends with AppliedToTypes
                    // from AppliedToTypeForShotcuts and SelectedIncl set to the Exclusion value.
                    switch (listWrapper.FormType)
                    {
                        case RegExpType.AppSetting:
                            SelectedRegExpType = (int)RegExpType.AppSetting;
                            AppliedToTypes = Enum.GetNames(typeof(AppliedToTypeForAppSetting));
                            Incl = Enum.GetNames(typeof(ActionType));
                            SelectedIncl = (int)ActionType.Inclusion;
                            break;
                        // File-extension rules have no include or exclude choice, so Incl stays
                        // null and SelectedIncl keeps 0.
                        case RegExpType.AppInstallerFiles:
                            SelectedRegExpType = (int)RegExpType.AppInstallerFiles;
                            AppliedToTypes = Enum.GetNames(typeof(AppliedToTypeForFileExtension));
                            break;
                        // Shortcut rules default to Exclude; the other list types default to
                        // Include.
                        case RegExpType.Shortcuts:
                            SelectedRegExpType = (int)RegExpType.Shortcuts;
                            AppliedToTypes = Enum.GetNames(typeof(AppliedToTypeForShotcuts));
                            Incl = Enum.GetNames(typeof(ActionType));
                            SelectedIncl = (int)ActionType.Exclusion;
                            break;
                        case RegExpType.SnapFiles:
                            SelectedRegExpType = (int)RegExpType.SnapFiles;
                            AppliedToTypes = Enum.GetNames(typeof(AppliedToTypeForSnapFiles));
                            Incl = Enum.GetNames(typeof(ActionType));
                            SelectedIncl = (int)ActionType.Inclusion;
                            break;
                        case RegExpType.NonSnapFiles:
                            SelectedRegExpType = (int)RegExpType.NonSnapFiles;
                            AppliedToTypes = Enum.GetNames(typeof(AppliedToTypeForSnapFiles));
                            Incl = Enum.GetNames(typeof(ActionType));
                            SelectedIncl = (int)ActionType.Inclusion;
                            break;
                        // INI and appended-file rules are saved with the snap-file applied-to names.
                        case RegExpType.IniFile:
                        case RegExpType.FileAppend:
                            // The two shared cases copy FormType directly, so the selected type is
                            // whichever of the two opened the dialog.
                            SelectedRegExpType = (int)listWrapper.FormType;
                            AppliedToTypes = Enum.GetNames(typeof(AppliedToTypeForSnapFiles));
                            Incl = Enum.GetNames(typeof(ActionType));
                            SelectedIncl = (int)ActionType.Inclusion;
                            break;
                    }
                    // Editing an existing rule overrides the defaults above with its stored
                    // values.
                    if (listWrapper.SelectedRegExp != null)
                    {
                        // The type comes from the stored rule, but the applied-to enum used to
                        // parse its target is still chosen by the list's FormType.
                        SelectedRegExpType = (int)listWrapper.SelectedRegExp.Type;
                        switch (listWrapper.FormType)
                        {
                            case RegExpType.AppSetting:
                                // Enum.Parse throws on a stored name that no longer matches the
                                // enum; the catch below logs it, leaving the later fields unset.
                                SelectedIncl = (int)Enum.Parse(typeof(ActionType), listWrapper.SelectedRegExp.Incl);
                                SelectedAppliedTo = (int)Enum.Parse(typeof(AppliedToTypeForAppSetting), listWrapper.SelectedRegExp.AppliedTo);
                                break;
                            case RegExpType.AppInstallerFiles:
                                // Only the target is parsed for file-extension rules, so
                                // SelectedIncl keeps its earlier value of 0.
                                SelectedAppliedTo = (int)Enum.Parse(typeof(AppliedToTypeForFileExtension), listWrapper.SelectedRegExp.AppliedTo);
                                break;
                            case RegExpType.Shortcuts:
                                SelectedIncl = (int)Enum.Parse(typeof(ActionType), listWrapper.SelectedRegExp.Incl);
                                SelectedAppliedTo = (int)Enum.Parse(typeof(AppliedToTypeForShotcuts), listWrapper.SelectedRegExp.AppliedTo);
                                break;
                            // Snap, non-snap, INI and appended-file rules share the same applied-to enum.
                            case RegExpType.SnapFiles:
                            case RegExpType.NonSnapFiles:
                            case RegExpType.IniFile:
                            case RegExpType.FileAppend:
                                // Enum.Parse also throws when the stored Incl or AppliedTo string
                                // is null, which sends control to the catch below.
                                SelectedIncl = (int)Enum.Parse(typeof(ActionType), listWrapper.SelectedRegExp.Incl);
                                SelectedAppliedTo = (int)Enum.Parse(typeof(AppliedToTypeForSnapFiles), listWrapper.SelectedRegExp.AppliedTo);
                                break;
                        }
                        // These lines run only after both parses succeed, so a bad stored name
                        // leaves the pattern and description empty in the dialog.
                        RegExp = listWrapper.SelectedRegExp.RegExp;
                        Description = listWrapper.SelectedRegExp.Description;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with a format text looked up by key, then swallowed, so
                // the wrapper is still returned with whatever defaults were set before the
                // failure.
                Logger.Log(LogLevel.ERROR, BusinessLayer.Common.Messaging.Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace);
            }
        }
    }
}
