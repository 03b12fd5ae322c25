using System;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers.Helpers;
using MSIGeneratorWPF.Collections;
using VALVINEX.Common.UI.Core;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// View model of the profile settings window: the profile chosen in the settings (else the
    /// current one), a new one (the settings' IsAdd) or a copy of the chosen one under a new name
    /// (IsCopy); its shortcut rules, and the merge-module checks of the builds (ScanForMsm and the
    /// pool locations, kept in the profile's file beside the settings ProfileConfiguration reads).
    /// </summary>
    public class ProfileSettingsWrapper : BasicWrapper
    {
        private readonly ProfileConfiguration profile;
        private readonly ConfigurationViewModel settings;
        private readonly bool isNew;

        public ProfileSettingsWrapper()
        {
            settings = (Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper)?.ConfigModel;
            isNew = settings != null && (settings.IsAdd || settings.IsCopy);
            ShortcutRegExps = new DispatchedObservableCollection<RegularExpression>();
            FileTypesRegExp = new DispatchedObservableCollection<RegularExpression>();
            MsmPoolList = new DispatchedObservableCollection<MsmPoolLocationItem>();
            if (settings != null && settings.IsAdd && settings.SelectedProfile == null)
            {
                return;
            }

            var current = ProfileConfiguration.CurrentProfile;
            var selected = settings?.SelectedProfile;
            // Reading another profile makes it the current one: the current one is put back.
            profile = selected == null || selected.Name == current.Name ? current : new ProfileConfiguration(selected.Name);
            ProfileConfiguration.SetCurrentPropfile(current);

            ProfileName = profile.Name;
            ShortcutRegExps.AddRange(profile.ShortcutRegExps
                .Select(rule => new RegularExpression(RegExpType.Shortcuts, rule.Incl, rule.AppliedTo.ToString(), rule.RegExp, string.Empty)));
            var saved = XDocument.Load(profile.Path).Root;
            ScanForMsm = (bool?)saved.Element(nameof(ScanForMsm)) ?? false;
            MsmPoolList.AddRange(saved.Elements(nameof(MsmPoolList)).Elements("Location")
                .Select(location => new MsmPoolLocationItem { IsEnabled = (bool?)location.Attribute("IsEnabled") ?? true, Path = location.Value }));
        }

        public string ProfileName { get; set; }

        public string Path
        {
            get { return profile?.Path; }
        }

        /// <summary>The builds look for merge modules holding captured resources (in MsmPoolList).</summary>
        public bool ScanForMsm { get; set; }

        public DispatchedObservableCollection<MsmPoolLocationItem> MsmPoolList { get; private set; }

        public MsmPoolLocationItem SelectEditItem { get; set; }

        /// <summary>The pool location typed in the Merge modules tab (CheckSamePathInListValidatiobRule checks it).</summary>
        public MsmPoolLocationAddEditWrapper PoolLocation { get; } = new MsmPoolLocationAddEditWrapper();

        /// <summary>Adds PoolLocation's folder, when it exists, to the pool locations (enabled).</summary>
        public ICommand AddPoolLocationCommand => new BaseCommand(o =>
        {
            if (PoolLocation.IsValid)
            {
                MsmPoolList.Add(new MsmPoolLocationItem { IsEnabled = true, Path = PoolLocation.Location });
                PoolLocation.Location = string.Empty;
            }
        });

        /// <summary>Removes the pool location given as the parameter.</summary>
        public ICommand RemovePoolLocationCommand => new BaseCommand(o => MsmPoolList.Remove(o as MsmPoolLocationItem));

        public DispatchedObservableCollection<RegularExpression> ShortcutRegExps { get; private set; }

        public DispatchedObservableCollection<RegularExpression> FileTypesRegExp { get; private set; }

        public ICommand SaveCommand => new BaseCommand(o =>
        {
            Persist();
            Pools.Close(FormName.ProfileSettings);
        });

        public ICommand CancelCommand => new BaseCommand(o => Pools.Close(FormName.ProfileSettings));

        /// <summary>
        /// Writes the shortcut rules, ScanForMsm and the pool locations into the profile's file; a new
        /// profile or a copy is first made as ProfileName.profile in the profiles folder (a new one
        /// with the default settings).
        /// </summary>
        public override void Persist()
        {
            var current = ProfileConfiguration.CurrentProfile;
            var target = profile;
            if (isNew)
            {
                var path = ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, ProfileName + ".profile");
                if (profile != null)
                    ZlpIOHelper.CopyFile(profile.Path, path, false);
                else
                    new XElement("Profile").Save(path);
                target = new ProfileConfiguration(ProfileName);
            }

            target.ShortcutRegExps.Clear();
            target.ShortcutRegExps.AddRange(ShortcutRegExps.Select(rule => new ProfileConfiguration.ShortcutRegExp
            {
                AppliedTo = (AppliedToTypeForShotcuts)Enum.Parse(typeof(AppliedToTypeForShotcuts), rule.AppliedTo, true),
                Incl = rule.Incl,
                RegExp = rule.RegExp
            }));
            ProfileConfiguration.SetCurrentPropfile(target);
            ProfileConfiguration.Save();
            ProfileSettingsHelper.SaveOneProperty(target.Path, nameof(ScanForMsm), ScanForMsm.ToString());
            var saved = XDocument.Load(target.Path);
            saved.Root.Elements(nameof(MsmPoolList)).Remove();
            saved.Root.Add(new XElement(nameof(MsmPoolList), MsmPoolList.Select(item => new XElement("Location", new XAttribute("IsEnabled", item.IsEnabled), item.Path))));
            saved.Save(target.Path);
            ProfileConfiguration.SetCurrentPropfile(current);
            settings?.UpdateProfiles();
        }
    }
}
