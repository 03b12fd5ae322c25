using System.Reflection;
using Microsoft.Win32;

namespace MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels
{
    /// <summary>
    /// A capture that needs a restart goes on after it: the RunOnce key starts this program with
    /// "-s2" (wait for the user, then the second snapshot) at the next logon.
    /// </summary>
    public static class CaptureInstallationRestartHelper
    {
        private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string ValueName = "MSIGenerator";

        public static void AddRunOnceKey()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunOnceKey))
            {
                key.SetValue(ValueName, "\"" + Assembly.GetEntryAssembly()?.Location + "\" -s2");
            }
        }

        public static void RemoveRunOnceKey()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunOnceKey, true))
            {
                key?.DeleteValue(ValueName, false);
            }
        }
    }
}
