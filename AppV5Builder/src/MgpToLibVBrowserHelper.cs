/*
 * Turns the subkeys of a browser helper object registry key into App-V browser plugin extensions,
 * one per subkey. Each subkey name is read as a COM class id and matched against the classes
 * already in the package's COM subsystem. A plugin configuration is created only for each bitness
 * that has a matching class.
 */
using BusinessLayer.TreeProcessing.ImportExport;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;
using System.Linq;

namespace AppV5Builder
{
    internal static class MgpToLibVBrowserHelper
    {
        /// <summary>
        /// The COM subsystem is read at call time, so classes added after this call are never
        /// linked to a plugin.
        /// </summary>
        public static void InitBHO(TRegKey regKey, AppVPackage package)
        {
            foreach (var bhoKey in regKey.SubKeys)
            {
                var comSubSystem = package.IntegrationSubsystems.ComSubsystem.Internal;

                // The subkey name is used as both id and tag; the implementing classes are looked
                // up by comparing it with each class id's string form, ignoring case.
                var browserPlugin = new BrowserHelperObjectBrowserPluginExtension(package)
                {
                    Id = new ComGuid(bhoKey.Name),
                    Tag = bhoKey.Name,
                    ImplementingClass32 = comSubSystem.Classes.FirstOrDefault(t =>
                        bhoKey.Name.Equals(t.Id.ToString(), System.StringComparison.OrdinalIgnoreCase) &&
                        t.Bitness == ComPlatform.Win32),
                    ImplementingClass64 = comSubSystem.Classes.FirstOrDefault(t =>
                        bhoKey.Name.Equals(t.Id.ToString(), System.StringComparison.OrdinalIgnoreCase) &&
                        t.Bitness == ComPlatform.Win64),
                };

                // Both bitnesses take their name from the same "@" value of the subkey, so a class
                // registered for 32 and 64 bit yields two configurations with the same name.
                if (null != browserPlugin.ImplementingClass32)
                    browserPlugin.Configuration32 = new BrowserHelperObjectBrowserPluginConfiguration(package)
                    { Register = true, Name = MgpToLivVComHelper.Value(bhoKey, "@") };

                if (null != browserPlugin.ImplementingClass64)
                    browserPlugin.Configuration64 = new BrowserHelperObjectBrowserPluginConfiguration(package)
                    { Register = true, Name = MgpToLivVComHelper.Value(bhoKey, "@") };

                package.IntegrationSubsystems.BrowserPluginSubsystem.Internal.Add(browserPlugin);
            }
        }
    }
}
