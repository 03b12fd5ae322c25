/*
 * Resolves the core service address and writes edits back to the executable's config file. The
 * CoreServer getter caches the first non-empty value found in appSettings key hdnCoreSvcIp, then
 * in three registry locations checked in a fixed order. The setters only record a new value and
 * raise a changed flag. Save writes the flagged values and then clears the flags.
 */
using System.Configuration;
using hdn.CLM.Common;

namespace BusinessLayer.Configurations
{
    using ZetaLongPaths;

    public class MelbeRelLicenseConfiguration
    {
        public const string REG_SERVER = @"Software\wellero.NET\Server";
        public const string REG_CLIENT = @"Software\wellero.NET\Client";
        public const string REG_APPKEY = @"\hdnRC2SA";
        public const string REG_DATAEX = @"\DataExchange";
        public const string REG_PARAMS = @"\Parameters";
        public const string REG_STARTOPTS = @"\Startoptions";

        private static string _CoreServer = string.Empty;
        private static int? _CoreServerPort = null;
        private static bool _ipChanged = false;
        private static bool _portChanged = false;

        public static string CoreServer
        {
            get
            {
                // A non-empty cached value skips every lookup. An empty result is looked up again
                // on the next access.
                if (_CoreServer.Length > 0)
                    return _CoreServer;

                _CoreServer = ConfigurationManager.AppSettings["hdnCoreSvcIp"];

                if (!string.IsNullOrEmpty(_CoreServer))
                    return _CoreServer;

                // either server or client present IP
                _CoreServer = (string)Reg.getLMValue(REG_SERVER + REG_PARAMS, "IP", "");

                if (_CoreServer.Length > 0)
                    return _CoreServer;

                // Client registry keys are checked next, Parameters before Startoptions. The last
                // lookup's result is returned even when it is empty.
                _CoreServer = (string)Reg.getLMValue(REG_CLIENT + REG_PARAMS, "ServerIP", "");

                if (_CoreServer.Length > 0)
                    return _CoreServer;

                _CoreServer = (string)Reg.getLMValue(REG_CLIENT + REG_STARTOPTS, "ServerIP", "");

                return _CoreServer;
            }

            set
            {
                // Empty values, and values equal to the current one, are ignored, so _ipChanged
                // marks only a real change for Save.
                if (!string.IsNullOrEmpty(value) && value.CompareTo(_CoreServer) != 0)
                {
                    _CoreServer = value;
                    _ipChanged = true;
                }
            }
        }
        public static int? CoreServerPort
        {
            get
            {
                // The getter returns a fixed port. A value passed to the setter only reaches the
                // config file through Save.
                return 8416;
            }
            
            set
            {
                if ((value ?? 0) > 0 && _CoreServerPort != 0)
                {
                    _CoreServerPort = value;
                    _portChanged = true;
                }
            }
        }

        /// <summary>
        /// Writes only the flagged values into the executable's config and clears each flag. It
        /// then refreshes appSettings so the next ConfigurationManager read sees the saved values.
        /// </summary>
        public static void Save()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            if (_ipChanged)
            {
                config.AppSettings.Settings["hdnCoreSvcIp"].Value = _CoreServer;
                _ipChanged = false;
            }

            if (_portChanged)
            {
                // A null port is stored as an empty string.
                config.AppSettings.Settings["hdnCoreSvcPort"].Value = _CoreServerPort.HasValue ? _CoreServerPort.ToString() : string.Empty;
                _portChanged = false;
            }

            config.Save(ConfigurationSaveMode.Modified);

            // Force a reload of a changed section.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
