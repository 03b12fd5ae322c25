/*
 * Reads a semicolon-separated list of shortcut paths from the first argument, loads each existing
 * file into a ShellLink, and writes the collected list as XML to
 * ShortcutMain.TempShortcutsListFile. The process exits with 0 after writing, or with 1 on any
 * exception, including a missing argument or a serialization failure.
 */
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.Utils;
using Tordadex.MsiEditor.Utils.Shortcuts;
using System;
using System.Xml.Serialization;

namespace Tordadex.StartingComPoint
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine($"Is 64-bit process started ? {IntPtr.Size == 8}");

                var files = args[0].Split(';');
                if (files.Length > 0)
                {
                    ShortcutMain shortcutWrapper = new ShortcutMain();

                    BuildShortcuts(files, shortcutWrapper);

                    Serialize(shortcutWrapper);

                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception on Importing {ex}");
                Environment.Exit(1);
            }
        }

        private static void BuildShortcuts(string[] files, ShortcutMain shortcutWrapper)
        {
            // Paths that do not exist are skipped silently and produce no entry, so the output can
            // hold fewer items than were given.
            foreach (var filePath in files.Where(File.Exists))
            {
                ShellLink shellLink = new ShellLink();
                try
                {
                    Console.WriteLine("Importing " + filePath + ".");
                    shellLink.Open(filePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Exception on Importing {filePath}. {ex}");
                    // A link that fails to open is still added, flagged with its error, so one bad
                    // file does not stop the others.
                    shellLink.HasError = true;
                    shellLink.ErrorMessage = ex.Message;
                }

                shortcutWrapper.Shotrcuts.ShortcutList.Add(shellLink);
            }
        }

        public static void Serialize(ShortcutMain shortcutWrapper)
        {
            // The serializer targets ShortcutsList, so only the inner Shotrcuts list is written,
            // not the wrapper.
            var serializer = new XmlSerializer(typeof(ShortcutsList));
            
            using (var tw = new StreamWriter(ShortcutMain.TempShortcutsListFile))
            {
                try
                {
                    serializer.Serialize(tw, shortcutWrapper.Shotrcuts);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Exception on serializing shortcuts: {ex}");
                    // Rethrowing sends the error to Main's handler, which exits with 1 after the
                    // writer is disposed.
                    throw;
                }

            }

        }

    }
}
