using System;
using System.Linq;
using System.Windows.Input;
using BusinessLayer.Common;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.Collections;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// View model of the profile settings window: the profile chosen in the settings (else the
    /// current one), its shortcut rules, and the merge-module checks of the builds.
    /// </summary>
    public class ProfileSettingsWrapper : BasicWrapper
    {
        private readonly ProfileConfiguration profile;

        public ProfileSettingsWrapper()
        {
            var current = ProfileConfiguration.CurrentProfile;
            var selected = (Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper)?.ConfigModel.SelectedProfile;
            // Reading another profile makes it the current one: the current one is put back.
            profile = selected == null || selected.Name == current.Name ? current : new ProfileConfiguration(selected.Name);
            ProfileConfiguration.SetCurrentPropfile(current);

            ProfileName = profile.Name;
            ShortcutRegExps = new DispatchedObservableCollection<RegularExpression>(profile.ShortcutRegExps
                .Select(rule => new RegularExpression(RegExpType.Shortcuts, rule.Incl, rule.AppliedTo.ToString(), rule.RegExp, string.Empty)));
            FileTypesRegExp = new DispatchedObservableCollection<RegularExpression>();
            MsmPoolList = new DispatchedObservableCollection<MsmPoolLocationItem>();
        }

        public string ProfileName { get; set; }

        public string Path
        {
            get { return profile.Path; }
        }

        /// <summary>The builds look for merge modules holding captured resources (in MsmPoolList).</summary>
        public bool ScanForMsm { get; set; }

        public DispatchedObservableCollection<MsmPoolLocationItem> MsmPoolList { get; private set; }

        public MsmPoolLocationItem SelectEditItem { get; set; }

        public DispatchedObservableCollection<RegularExpression> ShortcutRegExps { get; private set; }

        public DispatchedObservableCollection<RegularExpression> FileTypesRegExp { get; private set; }

        public ICommand SaveCommand => new BaseCommand(o =>
        {
            Persist();
            Pools.Close(FormName.ProfileSettings);
        });

        public ICommand CancelCommand => new BaseCommand(o => Pools.Close(FormName.ProfileSettings));

        /// <summary>
        /// Writes the shortcut rules into the profile's file.
        /// </summary>
        public override void Persist()
        {
            profile.ShortcutRegExps.Clear();
            profile.ShortcutRegExps.AddRange(ShortcutRegExps.Select(rule => new ProfileConfiguration.ShortcutRegExp
            {
                AppliedTo = (AppliedToTypeForShotcuts)Enum.Parse(typeof(AppliedToTypeForShotcuts), rule.AppliedTo, true),
                Incl = rule.Incl,
                RegExp = rule.RegExp
            }));
            var current = ProfileConfiguration.CurrentProfile;
            ProfileConfiguration.SetCurrentPropfile(profile);
            ProfileConfiguration.Save();
            ProfileConfiguration.SetCurrentPropfile(current);
        }
    }
}
