/*
 * Reads a shortcut file's fields into plain settable properties that XML serialisation can write.
 * Open records the path, gets a link object and loads the file through IPersistFile. It then
 * queries each field through IShellLinkW, filling each string by passing a 1024-character buffer
 * to the getter. The link object is released in finally whether or not loading succeeds. Open
 * never sets HasError or ErrorMessage; failures propagate to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Shell32;

namespace Tordadex.MsiEditor.Utils
{
    /// <summary>
    /// A shortcut (.lnk) read through the shell's link object (IShellLinkW + IPersistFile); XML-serialisable.
    /// </summary>
    public class ShellLink
    {
        /// <summary>
        /// The COM class id passed to Type.GetTypeFromCLSID to create the shell's link object.
        /// </summary>
        private static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        /// <summary>
        /// Passed to IPersistFile.Load as the open mode, so the file is only read.
        /// </summary>
        private const int STGM_READ = 0;

        public string ShortcutFile { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconPath { get; set; }
        public int IconIndex { get; set; }
        public short Hotkey { get; set; }
        public int ShowCommand { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }

        public void Open(string path)
        {
            // Set before anything can fail, so an entry flagged with an error still names its
            // file.
            ShortcutFile = path;
            var link = CreateLinkObject();
            try
            {
                ((IPersistFile)link).Load(path, STGM_READ);
                var shellLink = (IShellLinkW)link;
                Target = Read(text => shellLink.GetPath(text, text.Capacity, IntPtr.Zero, 0));
                Arguments = Read(text => shellLink.GetArguments(text, text.Capacity));
                WorkingDirectory = Read(text => shellLink.GetWorkingDirectory(text, text.Capacity));
                Description = Read(text => shellLink.GetDescription(text, text.Capacity));
                // Needs a local because a lambda cannot assign an out argument straight to a
                // property; it is copied after Read returns.
                int iconIndex = 0;
                IconPath = Read(text => shellLink.GetIconLocation(text, text.Capacity, out iconIndex));
                IconIndex = iconIndex;
                shellLink.GetHotkey(out var hotkey);
                Hotkey = hotkey;
                shellLink.GetShowCmd(out var showCommand);
                ShowCommand = showCommand;
            }
            finally
            {
                // The fallback reader is a managed object, and Marshal.ReleaseComObject throws for
                // objects that are not COM objects.
                if (Marshal.IsComObject(link))
                    Marshal.ReleaseComObject(link);
            }
        }

        private static string Read(Action<StringBuilder> get)
        {
            // Capacity is passed to each getter as the buffer size, so at most 1024 characters are
            // written.
            var text = new StringBuilder(1024);
            get(text);
            return text.ToString();
        }

        /// <summary>
        /// The shell's link object; where COM cannot create it (no COM under Mono), the .lnk reader standing in for it.
        /// </summary>
        private static object CreateLinkObject()
        {
            // Mono ends the whole runtime, rather than throwing, when it is asked for a COM object.
            if (Type.GetType("Mono.Runtime") != null)
            {
                return new ShellLinkFile();
            }

            try
            {
                // With throwOnError true, a class that cannot be resolved throws, and like any
                // creation failure this falls back to the reader below.
                return Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLinkClsid, true));
            }
            catch (Exception)
            {
                return new ShellLinkFile();
            }
        }
    }
}
