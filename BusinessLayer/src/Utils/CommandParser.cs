using System;

namespace BusinessLayer.Helpers
{
    public static class CommandParser
    {
        /// <summary>
        /// The program of a command line: the quoted part when it starts with a quote, else the
        /// text up to ".exe" (spaces allowed) or the first space. "\"C:\App\a.exe\" \"%1\"" and
        /// "C:\Program Files\App\a.exe %1" both give the path of a.exe.
        /// </summary>
        public static string GetCommandExecutable(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return string.Empty;
            }
            var text = command.Trim();
            if (text.StartsWith("\""))
            {
                var end = text.IndexOf('"', 1);
                return end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
            }
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0)
            {
                return text.Substring(0, exe + 4);
            }
            var space = text.IndexOf(' ');
            return space < 0 ? text : text.Substring(0, space);
        }
    }
}
