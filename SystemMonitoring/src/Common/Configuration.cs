using System.Configuration;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Monitoring settings from the program's appSettings: the ini file extensions whose originals
    /// are kept (';'-separated) and the largest ini file kept, in bytes.
    /// </summary>
    static class Configuration
    {
        public static string IniFilesExts
        {
            get { return ConfigurationManager.AppSettings["IniFilesExts"] ?? "ini"; }
        }

        public static uint MaxIniFileSize
        {
            get
            {
                uint size;
                return uint.TryParse(ConfigurationManager.AppSettings["MaxIniFileSize"], out size) ? size : 1048576;
            }
        }
    }
}
