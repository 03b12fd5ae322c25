/*
 * Reads the application's shared settings from a separate config file beside the executable and
 * returns its custom section through the ICommonConfiguration interface.
 */
#region

using System;
using System.Configuration;
using System.IO;

#endregion

namespace VALVINEX.Common.Configuration
{
    public class CommonConfigLoader : ICommonConfigLoader
    {
        private const string ValvinexCommonConfigName = "valvinex.config";

        public ICommonConfiguration LoadCommonConfiguration()
        {
            // The file is looked up in the app domain's base directory rather than the working
            // directory, so the result does not depend on where the process was started.
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap
                                                {
                                                    ExeConfigFilename =
                                                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                                     ValvinexCommonConfigName)
                                                };
            var configuration =
                ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            // The section must be registered with a type that implements ICommonConfiguration; if
            // the section is absent, GetSection returns null and the cast passes that null on to
            // the caller.
            return (ICommonConfiguration)configuration.GetSection("valvinexCommonConfiguration");
        }
    }
}
