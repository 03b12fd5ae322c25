/*
 * Turns registry subtrees of software client registrations into LibV software client extensions on
 * an AppVPackage. Each Parse method treats every subkey of the given key as one client and creates
 * the matching extension type. It fills in that client's capabilities and install info, plus the
 * shell open command for browsers and email, with MAPI and mailto data for email. Each client is
 * then appended to the package's SoftwareClientsSubsystem. Missing keys or values are logged as
 * errors, and the affected fields are skipped or set to an empty string or 0 rather than thrown.
 * Shell commands are linked to applications already in the package's ApplicationsSubsystem, so the
 * applications need to be present first to be matched.
 */
using System;
using System.Linq;
using BusinessLayer.Helpers;
using BusinessLayer.TreeProcessing.ImportExport;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;
using VALVINEX.Common.Logging;

namespace AppV5Builder
{
    internal static  class SoftwareClientsHelper
    {
        internal static void ParseSoftwareClientsBrowsers(TRegKey regKey, AppVPackage package)
        {
            // One extension per subkey; a key without subkeys adds nothing.
            foreach (var subKey in regKey.SubKeys)
            {
                var browser = new BrowserRegistrationExtension(package);

                InitAppCapabilities(browser, subKey);

                InitInstallationInfo(browser, subKey);

                InitShellCommands(package, browser.ShellOpenCommand, subKey);

                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Add(browser);
            }
        }

        internal static void ParseSoftwareClientsEmail(TRegKey regKey, AppVPackage package)
        {
            foreach (var subKey in regKey.SubKeys)
            {
                var email = new EmailRegistrationExtension(package);

                InitAppCapabilities(email, subKey);

                InitInstallationInfo(email, subKey);

                InitShellCommands(package, email.ShellOpenCommand, subKey);

                // Only email clients also read a MAPI library path and mailto protocol data.
                InitMapi(package, email, subKey);

                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Add(email);
            }
        }

        internal static void ParseSoftwareClientsInstantMessaging(TRegKey regKey, AppVPackage package)
        {
            foreach (var subKey in regKey.SubKeys)
            {
                var messaging = new InstantMessagingRegistrationExtension(package);

                // Instant messaging, Java VM and media player clients get no shell command.
                InitAppCapabilities(messaging, subKey);
                InitInstallationInfo(messaging, subKey);

                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Add(messaging);
            }
        }

        internal static void ParseSoftwareClientsJavaVm(TRegKey regKey, AppVPackage package)
        {
            foreach (var subKey in regKey.SubKeys)
            {
                var javaVm = new JavaVMRegistrationExtension(package);

                InitAppCapabilities(javaVm, subKey);
                InitInstallationInfo(javaVm, subKey);

                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Add(javaVm);
            }
        }

        internal static void ParseSoftwareClientsMediaPlayer(TRegKey regKey, AppVPackage package)
        {
            foreach (var subKey in regKey.SubKeys)
            {
                var mediaPlayer = new MediaPlayerRegistrationExtension(package);

                InitAppCapabilities(mediaPlayer, subKey);

                InitInstallationInfo(mediaPlayer, subKey);

                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Add(mediaPlayer);
            }
        }

        private static void InitAppCapabilities(SoftwareClientRegistrationExtension softwareClient, TRegKey rootKey)
        {
            // Without a Capabilities subkey nothing is set, not even DisplayName or CanonicalName,
            // which come from the root key itself.
            if (!rootKey.TryGetSubKey("Capabilities", out var capabilitiesKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get Capabilities key for {rootKey}");
                return;
            }

            // Takes the first entry in the key's Values list rather than a named value, and uses
            // an empty string when the key has no values.
            softwareClient.DisplayName = rootKey.Values.Any() ? rootKey.Values.FirstOrDefault().Text : string.Empty;
            softwareClient.CanonicalName = rootKey.Name;
            

            // ApplicationIcon is optional: if it is absent, the default icon is left unchanged and
            // nothing is logged.
            if (capabilitiesKey.TryGetValue("ApplicationIcon", out var value))
            {
                softwareClient.DefaultIcon.Unencoded = value.Text;
            }
        }

        private static void InitInstallationInfo(SoftwareClientRegistrationExtension softwareClient, TRegKey rootKey)
        {
            // Without an InstallInfo subkey all install information is left unchanged.
            if (!rootKey.TryGetSubKey("InstallInfo", out var installInfo))
            {
                Logger.Log(LogLevel.Error, $"Failed to get InstallInfo key for {rootKey}");
                return;
            }

            // Each missing command value is logged and stored as an empty string.
            softwareClient.InstallInformation.ReinstallCommand.Unencoded = GetStringValue(installInfo, "ReinstallCommand");
            softwareClient.InstallInformation.HideIconsCommand.Unencoded = GetStringValue(installInfo, "HideIconsCommand");
            softwareClient.InstallInformation.ShowIconsCommand.Unencoded = GetStringValue(installInfo, "ShowIconsCommand");
            // Any nonzero number means visible, so "1" gives true; a missing or unparsable value
            // becomes 0 and so false.
            softwareClient.InstallInformation.IconsVisible = GetUIntValue(installInfo, "IconsVisible") != 0;
        }

        private static void InitMapi(AppVPackage package, EmailRegistrationExtension extension, TRegKey key)
        {
            // DLLPath is read from the client key before the protocols subtree is checked, so it
            // is set even when mailto data is missing.
            extension.MapiLibraryPath.Unencoded = GetStringValue(key, "DLLPath");

            if (!key.TryGetSubKey("protocols", out var protocolsKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get shell key for {key}");
                return;
            }

            if (!protocolsKey.TryGetSubKey("mailto", out var mailtoKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get mailto key for {protocolsKey}");
                return;
            }

            // The mailto default icon is the first value of protocols\mailto\defaulticon when that
            // key exists; otherwise the icon stays unchanged.
            if (mailtoKey.TryGetSubKey("defaulticon", out var defaultIconKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get mailto key for {mailtoKey}");
                extension.MailToRegistration.DefaultIcon.Unencoded = defaultIconKey.Values.Any() ? defaultIconKey.Values.FirstOrDefault().Text : string.Empty;
            }

            // Missing EditFlags or FriendlyTypeName values become 0 or an empty string; the open
            // command is read from the mailto key's own shell subtree.
            extension.MailToRegistration.EditFlags = GetUIntValue(mailtoKey, "EditFlags");
            extension.MailToRegistration.Description = GetStringValue(mailtoKey, "FriendlyTypeName");
            InitShellCommands(package, extension.MailToRegistration.ShellOpenCommand, mailtoKey);
        }

        private static void InitShellCommands(AppVPackage package, ShellCommands shellCommand, TRegKey rootKey)
        {
            // Walks shell\open\command under the root key; a missing level, or a command key with
            // no values, is logged and leaves shellCommand untouched.
            if (!rootKey.TryGetSubKey("shell", out var shellKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get shell key for {rootKey}");
                return;
            }

            if (!shellKey.TryGetSubKey("open", out var openKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get open key for {shellKey}");
                return;
            }

            if (!openKey.TryGetSubKey("command", out var commandKey))
            {
                Logger.Log(LogLevel.Error, $"Failed to get command key for {openKey}");
                return;
            }

            if (!commandKey.Values.Any())
            {
                Logger.Log(LogLevel.Error, $"Failed to get command value for {commandKey}");
                return;
            }

            // Uses the first value of the command key as the full command line.
            var command = commandKey.Values[0].Text;
            var appPath = CommandParser.GetCommandExecutable(command);

            // Compares the executable extracted by CommandParser with each application Id,
            // ignoring case. With no match, Application gets FirstOrDefault's default while
            // Command is still stored.
            VirtualApplication application = package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications.FirstOrDefault(app =>
                string.Equals(app.Id.Unencoded, appPath, StringComparison.OrdinalIgnoreCase));

            shellCommand.Command.Unencoded = command;
            shellCommand.Application = application;
        }

        /// <summary>
        /// Returns the value's text, or logs and returns an empty string when the value is absent.
        /// </summary>
        private static string GetStringValue(TRegKey regKey, string valueName)
        {
            if (regKey.TryGetValue(valueName, out var value))
            {
                return value.Text;
            }

            Logger.Log(LogLevel.Error, $"Failed to get value{valueName} for {regKey}");
            return string.Empty;
        }

        /// <summary>
        /// Parses the value text with Convert.ToUInt32. An absent, non-numeric or out-of-range
        /// value is logged and yields 0: "1" gives 1, while "-1" overflows and gives 0.
        /// </summary>
        private static uint GetUIntValue(TRegKey regKey, string valueName)
        {
            if (regKey.TryGetValue(valueName, out var value))
            {
                try
                {
                    return Convert.ToUInt32(value.Text);
                }
                catch (Exception)
                {
                    Logger.Log(LogLevel.Error, $"Failed to get value{valueName} for {regKey}");
                    return 0;
                }
            }

            Logger.Log(LogLevel.Error, $"Failed to get value{valueName} for {regKey}");
            return 0;
        }
    }
}
