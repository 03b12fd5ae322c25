/*
 * Keeps a property table and expands installer Formatted text against it, against the file and
 * component rows of the parsed package, and against environment values. Resolve first hides
 * escaped characters behind private-use marks. It then keeps replacing the innermost bracket
 * groups through ResolveToken until a pass changes nothing, and finally turns the marks back into
 * brackets. SetProp and DeleteProp edit the same dictionary that the resolver reads, so later
 * property changes affect later results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer.MsiParser.Formatted
{
    /// <summary>
    /// Keeps the property values of a package while it is read and resolves the installer's
    /// Formatted strings: [Property], [%ENV], [#FileKey] / [!FileKey], [$Component], [~] and the
    /// escapes [\x]. The innermost brackets resolve first, so [[P]] reads the property named by P.
    /// </summary>
    public class FormattedResolveHelper
    {
        /// <summary>
        /// Matches a bracket pair that has no bracket inside, so each pass takes only the innermost
        /// group of nested text such as [[P]].
        /// </summary>
        private static readonly Regex Innermost = new Regex(@"\[(?<token>[^\[\]]*)\]", RegexOptions.Compiled);
        private static readonly Regex Escaped = new Regex(@"\[\\(?<char>.)\]", RegexOptions.Compiled);

        /// <summary>
        /// These private-use characters stand in for escaped brackets during the loop, so Innermost
        /// never treats them as markup.
        /// </summary>
        private const char OpenMark = '\uE000';
        private const char CloseMark = '\uE001';

        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        private readonly MachineConfiguration machineConfig;
        private readonly MsiParsed msi;

        public FormattedResolveHelper(MachineConfiguration machineConfig, MsiParsed msi)
        {
            this.machineConfig = machineConfig;
            this.msi = msi;
        }

        public void SetProp(string name, string value)
        {
            // Null is stored as an empty string, so GetProp never returns null.
            properties[name] = value ?? string.Empty;
        }

        /// <summary>
        /// An unknown property gives an empty string, as the installer does.
        /// </summary>
        public string GetProp(string name)
        {
            string value;
            return name != null && properties.TryGetValue(name, out value) ? value : string.Empty;
        }

        public void DeleteProp(string name)
        {
            properties.Remove(name);
        }

        public bool PropIsResolved(string name)
        {
            return properties.ContainsKey(name);
        }

        public string Resolve(string formatted)
        {
            if (string.IsNullOrEmpty(formatted))
            {
                return string.Empty;
            }

            // For example, "a[\[]b" becomes "a", OpenMark, "b". An escaped character other than a
            // bracket is left as plain text.
            var result = Escaped.Replace(formatted, match => match.Groups["char"].Value.Replace('[', OpenMark).Replace(']', CloseMark));
            string previous;
            // Each pass resolves one nesting level. With P = "Q" and Q = "x", the text "[[P]]"
            // becomes "[Q]" and then "x", and a third pass that changes nothing ends the loop.
            do
            {
                previous = result;
                result = Innermost.Replace(result, match => ResolveToken(match.Groups["token"].Value));
            }
            while (result != previous);

            return result.Replace(OpenMark, '[').Replace(CloseMark, ']');
        }

        private string ResolveToken(string token)
        {
            // [~] gives a null character.
            if (token == "~")
            {
                return "\0";
            }
            if (token.StartsWith("%"))
            {
                var name = token.Substring(1);
                // A non-empty value from the machine configuration wins. Otherwise the current
                // process environment is used, and an unset variable gives empty.
                var value = machineConfig == null ? null : machineConfig.GetEnvironment(name);
                return string.IsNullOrEmpty(value) ? Environment.GetEnvironmentVariable(name) ?? string.Empty : value;
            }
            if (token.StartsWith("#") || token.StartsWith("!"))
            {
                // [#Key] and [!Key] resolve alike: the file's directory property with trailing
                // backslashes trimmed, then "\" and the long name. For example, "C:\App\" and
                // "a.exe" give "C:\App\a.exe". An unknown key gives empty.
                var file = msi == null || msi.Files == null ? null : msi.Files.FirstOrDefault(item => item.FileId == token.Substring(1));
                return file == null || file.Directory == null
                    ? string.Empty
                    : GetProp(file.Directory.Id).TrimEnd('\\') + "\\" + file.Name.Long;
            }
            if (token.StartsWith("$"))
            {
                // [$Comp] gives the value of the component's directory property, or empty if no
                // component has that name.
                var component = msi == null || msi.Components == null ? null : msi.Components.FirstOrDefault(item => item.Name == token.Substring(1));
                return component == null ? string.Empty : GetProp(component.DirId);
            }
            // Any other token is a property name, so "[]" looks up the empty name and gives empty.
            return GetProp(token);
        }
    }
}
