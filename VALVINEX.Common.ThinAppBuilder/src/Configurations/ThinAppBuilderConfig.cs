/*
 * Keeps one process-wide isolation-mode configuration in static fields, backed by
 * LocalApplicationData\MSI Generator\ThinAppConfigurations\IsolationModeConfig.xml.
 * LoadConfigurations creates the folders, then reads the file; if the file does not exist yet, it
 * writes the defaults. SaveConfigurations writes the in-memory config back to disk. When an
 * existing file cannot be parsed, the defaults are used in memory, the file is left as it is, and
 * IsConfigLoadedSuccessfully becomes false. Creating an instance only triggers a reload of this
 * shared static state.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace VALVINEX.Common.ThinAppBuilder.Configurations
{
    public class ThinAppBuilderConfig
    {
        private static readonly string MsiGeneratorLocalAppData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MSI Generator");
        private static readonly string ThinAppConfigDirectory = $"{MsiGeneratorLocalAppData}\\ThinAppConfigurations";

        private const string IsolationModeConfigName = "IsolationModeConfig.xml";
        private static readonly string IsolationModeConfigPath = $"{ThinAppConfigDirectory}\\{IsolationModeConfigName}";

        /// <summary>
        /// Reset to true at the start of every load and set to false only by a failed parse.
        /// </summary>
        private static bool isConfigLoadedSuccessfully;
        public static bool IsConfigLoadedSuccessfully => isConfigLoadedSuccessfully;

        private static IsolationModeConfig isolationModeConfig;
        public static IsolationModeConfig IsolationModeConfig => isolationModeConfig;

        public ThinAppBuilderConfig()
        {
            LoadConfigurations();
        }

        public static void LoadConfigurations()
        {
            isConfigLoadedSuccessfully = true;
            if (!Directory.Exists(MsiGeneratorLocalAppData))
            {
                Directory.CreateDirectory(MsiGeneratorLocalAppData);
            }
            LoadOrCreateIsolationModeConfig();
        }

        public static void SaveConfigurations()
        {
            WriteIsolationModeConfig();
        }

        private static void LoadOrCreateIsolationModeConfig()
        {
            if (!Directory.Exists(ThinAppConfigDirectory))
            {
                Directory.CreateDirectory(ThinAppConfigDirectory);
            }

            if (File.Exists(IsolationModeConfigPath))
            {
                // Deserialize sets the config to null whenever it fails, so a failed read makes
                // both conditions true together.
                if (!IsolationModeConfig.Deserialize(IsolationModeConfigPath, out isolationModeConfig)
                    && isolationModeConfig == null)
                {
                    isolationModeConfig = IsolationModeConfig.CreateDefaultConfig();

                    isConfigLoadedSuccessfully = false;
                }
            }
            else
            {
                // On first run, the defaults are written so that a file exists on the next load.
                isolationModeConfig = IsolationModeConfig.CreateDefaultConfig();
                WriteIsolationModeConfig();
            }
        }

        /// <summary>
        /// Creates both folders itself, so it also works when called through SaveConfigurations.
        /// </summary>
        private static void WriteIsolationModeConfig()
        {
            if (!Directory.Exists(MsiGeneratorLocalAppData))
            {
                Directory.CreateDirectory(MsiGeneratorLocalAppData);
            }

            if (!Directory.Exists(ThinAppConfigDirectory))
            {
                Directory.CreateDirectory(ThinAppConfigDirectory);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(IsolationModeConfig));
            // StreamWriter replaces any existing file, and Indent puts each element on its own
            // line.
            using (var sw = new StreamWriter(IsolationModeConfigPath))
            using (var writer = XmlWriter.Create(sw, new XmlWriterSettings
            {
                Indent = true
            }))
            {
                serializer.Serialize(writer, IsolationModeConfig);
            }
        }
    }
}
