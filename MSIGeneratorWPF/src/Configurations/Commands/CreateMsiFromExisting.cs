/*
 * Builds an MSI package from a diff file. BeforeExecute fires first, then either a subscribed
 * OnExecute handler or the built-in table pipeline runs, and AfterExecute fires last. All three
 * events are static and shared by every instance.
 */
using BusinessLayer.Tables;
using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    using BusinessLayer.Configurations;
    using BusinessLayer.Snapshots;
    using Microsoft.Win32;

    using MSIGeneratorWPF.BAL;

    public class CreateMsiFromExisting : ICmdLineCommand
    {
        public CreateMsiFromExisting(string diffFilePath, string msiPackagePath, string profileName, bool silence)
        {
            _diffFilePath = diffFilePath;
            _msiPackagePath = msiPackagePath;
            _silence = silence;
        }

        public void Execute()
        {
            if (BeforeExecute != null)
                BeforeExecute();


            // A subscribed OnExecute replaces the default pipeline entirely; the command parses
            // and writes the tables itself only when no handler is attached.
            if (OnExecute != null)
            {
                OnExecute();
            }
            else
            {
                // The fallback calls Parse on the diff file, then Fill, then Persist to the
                // package path, passing null for the strategy and worker arguments.
                var tablesManager = new TablesManager();
                tablesManager.Parse(_diffFilePath, applicationStrategy: null,backgroundWorker: null);
                tablesManager.Fill(null, null);
                tablesManager.Persist(_msiPackagePath, null, null, false);
            }

            // Runs after either branch, unless an exception escapes first.
            if (AfterExecute != null)
                AfterExecute();
        }

        public static event Action BeforeExecute;
        public static event Action OnExecute;
        public static event Action AfterExecute;

        private readonly string _diffFilePath;
        private readonly string _msiPackagePath;
        private bool _silence;
    }
}
