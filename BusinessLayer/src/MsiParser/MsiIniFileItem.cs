/*
 * Mutable record for one INI entry: file, directory property, action, component, and a section,
 * key and value that are each kept both raw and in a Resolved form filled by callers.
 */
namespace BusinessLayer.MsiParser
{
    public class MsiIniFileItem
    {
        public string IniFile { get; set; }

        public string FileName { get; set; }

        public string DirProperty { get; set; }

        public int Action { get; set; }

        public string Component { get; set; }

        public string Section { get; set; }

        public string ResolvedSection { get; set; }

        public string Key { get; set; }

        public string ResolvedKey { get; set; }

        public string Value { get; set; }

        public string ResolvedValue { get; set; }
    }
}
