/*
 * Builds app-setting and shortcut filter options from regular-expression rules. Each builder
 * returns null when its rule list is null or empty. Otherwise it adds each rule and skips any that
 * the options object rejects with ArgumentException, so one bad pattern does not drop the rest.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using System;

namespace MSIGeneratorWPF.Utils
{
    static class ConfigurationUtils
    {
        public static AppSettingsOptions CreateAppSettingsOptions(ProfileConfiguration configuration)
        {
            var options = new AppSettingsOptions();

            // add in options from the configuration file.
            if ((SnapshotConfiguration.AppSettingsRegExps == null) ||
                (SnapshotConfiguration.AppSettingsRegExps.Count <= 0))
            {
                return null;
            }

            options.Prefix = configuration.AppSettingsPrefix;

            foreach (var entry in SnapshotConfiguration.AppSettingsRegExps)
            {
                try
                {
                    options.AddAppSettingRegExp(entry.AppliedTo, entry.Incl, entry.RegExp);
                }
                catch (ArgumentException)
                {
                    // bad reg ex. move on with good reg ex's.
                }
            }
            return options;
        }

        public static ShortcutExclusionOptions CreateShortcutExclusionOptions(ProfileConfiguration configuration)
        {
            var options = new ShortcutExclusionOptions();

            // With no shortcut rules this returns null, even if the profile's desktop,
            // quick-launch or uninstall exclusion flags are set.
            if ((configuration.ShortcutRegExps == null) ||
                (configuration.ShortcutRegExps.Count <= 0))
            {
                return null;
            }

            // The three blanket exclusion flags are applied before any per-rule pattern is added.
            options.SetShortcutExclusion(ShortcutLocation.EndUserDesktopShortcutName,
                configuration.IsExcludeDesktopShortcuts);

            options.SetShortcutExclusion(ShortcutLocation.QuickLaunchShortcutName,
                configuration.IsExcludeQuickLaunchShortcuts);

            options.SetShortcutExclusion(ShortcutLocation.UninstallShortcutName,
                configuration.IsExcludeUninstallShortcuts);


            foreach (var entry in configuration.ShortcutRegExps)
            {
                try
                {
                    ShortcutLocation loc;
                    ActionType action;

                    switch (entry.AppliedTo)
                    {
                        case AppliedToTypeForShotcuts.Desktop:
                            loc = ShortcutLocation.EndUserDesktopShortcutName;
                            break;
                        case AppliedToTypeForShotcuts.QuickLaunch:
                            loc = ShortcutLocation.QuickLaunchShortcutName;
                            break;
                        case AppliedToTypeForShotcuts.Uninstall:
                            loc = ShortcutLocation.UninstallShortcutName;
                            break;
                        default:
                            // Rules aimed at any other location are skipped instead of raising an
                            // error.
                            continue; // move to the next entry.
                    }


                    // Anything other than the exact, case-sensitive text "Inclusion", null
                    // included, counts as an exclusion.
                    action = ("Inclusion".Equals(entry.Incl) ? ActionType.Inclusion : ActionType.Exclusion);
                    options.AddShortcutRegExp(loc, action, entry.RegExp);
                }
                catch (ArgumentException)
                {
                    // bad reg ex. move on with good reg ex's.
                }
            }
            return options;
        }
    }
}
