/*
 * Rewrites Windows paths and command-line arguments into bracketed placeholder forms, resolved
 * against the DB tables or environment variables. PathParsing checks a drive-rooted path first
 * against DB.File names and then against DB.Directory paths, producing "[DirectoryId]name". The
 * SetEnvToPath overloads replace a leading environment-variable expansion with a "[%NAME]" or
 * "%NAME%" token. ArgumentsSplitter joins argument tokens with "[~]", and CorrectsKeys rewrites
 * "[#fileKey]" references that point into other components. Enclosing double quotes are stripped
 * on entry; setDoubleQuotes or the original quoting decides whether they come back.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Configuration;

namespace BusinessLayer.Utils
{
    internal class PathParser
    {
        /// <summary>
        /// Returns the rewritten path. fileFound is set true only on a file-name match, and
        /// component then receives that file's component. dirFound is only ever cleared here, so a
        /// directory match leaves whatever value the caller passed in.
        /// </summary>
        public static string PathParsing(string str, ref bool fileFound, ref bool dirFound, ref Identifier component, bool setDoubleQuotes)
        {
            var res = str;
            var wasAlreadyQuoted = false;
            var quoteString = setDoubleQuotes ? "\"" : "";
            // Quotes are removed only when they enclose the whole string; wasAlreadyQuoted lets an
            // unresolved path get them back at the end.
            if (res.StartsWith("\""))
            {
                if (res.EndsWith("\""))
                {
                    res = res.Substring(1);
                    res = res.Substring(0, res.Length - 1);
                    wasAlreadyQuoted = true;
                }
            }

            // Only strings holding a drive-rooted segment are resolved; anything else clears both
            // flags and is returned unchanged.
            if (res.Contains(":\\"))
            {
                bool isFile = false;
                // A file is assumed when the text does not end in a backslash and a dot follows
                // the last backslash, so "C:\App\tool.exe" is a file and "C:\App.v2\bin" is not.
                if (!res.EndsWith("\\"))
                {
                    if (res.Contains(".") && res.LastIndexOf(".") > res.LastIndexOf("\\"))
                    {
                        isFile = true;
                    }
                }

                bool isPathParsed = false;
                string uriPath = res;
                string uriFilename = "";
                // Any path without a trailing backslash is split at its last backslash, file or
                // not: "C:\App\bin" gives uriPath "C:\App" and uriFilename "bin", so the last
                // folder is looked up as a name under its parent.
                if (isFile || !res.EndsWith("\\"))
                {
                    uriPath = res.Substring(0, res.LastIndexOf("\\"));
                    uriFilename = res.Substring(res.LastIndexOf("\\") + 1);
                }

                // A trailing backslash is trimmed, so "C:\App\" is compared as "C:\App" with an
                // empty file name.
                if (uriPath.EndsWith("\\"))
                {
                    uriPath = uriPath.Substring(0, uriPath.LastIndexOf("\\"));
                }

                // Matching is by file name alone, case-insensitive against both the short and the
                // long name; the first DB.File entry with that name wins whatever folder the input
                // named, and the result uses its component's directory and its long name.
                if (isFile && uriFilename != String.Empty)
                {
                    var dbFile = DB.File.Values;

                    foreach (var file in dbFile)
                    {
                        String shortName = file.FileName.Short;
                        // Missing names become empty so the ToLower calls below cannot fail on
                        // null.
                        if (shortName == null)
                            shortName = String.Empty;
                        String longName = file.FileName.Long;
                        if (longName == null)
                            longName = String.Empty;

                        if (shortName.ToLower().CompareTo(uriFilename.ToLower()) == 0 || longName.ToLower().CompareTo(uriFilename.ToLower()) == 0)
                        {
                            res = quoteString + "[" + DB.Component[file.Component_].Directory + "]" + file.FileName.Long + quoteString;
                            fileFound = true;
                            isPathParsed = true;
                            component = file.Component_;
                            break;
                        }
                    }
                }

                // Fallback: find a directory whose full path equals the input folder, ignoring
                // case; the entry with id ProfilesFolder is never a candidate.
                if (!isPathParsed)
                {
                    string uriSourcePathLower = uriPath.ToLower();

                    var dbDirectory = DB.Directory.Values;

                    foreach (var dir in dbDirectory)
                    {
                        if (dir.DirectoryId.ToString().CompareTo("ProfilesFolder") != 0)
                        {
                            if (DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(uriSourcePathLower) == 0)
                            {
                                res = quoteString + "[" + dir.DirectoryId + "]" + uriFilename + quoteString;
                                isPathParsed = true;
                                break;
                            }
                        }
                    }

                    if (!isPathParsed)
                    {
                        dirFound = false;
                    }
                }
            }
            else
            {
                dirFound = false;
                fileFound = false;
            }

            // Original quotes come back only when neither flag is set; a resolved path gets quotes
            // only through setDoubleQuotes.
            if (!dirFound && !fileFound)
            {
                if (wasAlreadyQuoted)
                {
                    res = '\"' + res + '\"';
                }
            }

            return res;
        }

        /// <summary>
        /// Tries a fixed list of environment variables and returns the first rewrite that applies;
        /// isFound reports whether one did.
        /// </summary>
        public static string SetEnvToPath(string path, ref bool isFound, bool setDoubleQuotes)
        {
            var res = path;

            var wasAlreadyQuoted = false;

            isFound = false;

            if (res.StartsWith("\""))
            {
                if (res.EndsWith("\""))
                {
                    res = res.Substring(1);
                    res = res.Substring(0, res.Length - 1);
                    wasAlreadyQuoted = true;
                }
            }
            //parse the path to get the correct environment variables
            String tmpPath = "";
            // Order matters because each check is a prefix test that returns on its first hit, so
            // variables whose expansion can lie inside another's (the x86 forms, APPDATA, WINDIR)
            // are tried before the broader ones.
            if (SetEnvToPath(res, "%APPDATA%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%USERPROFILE%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%ALLUSERSPROFILE%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%COMMONPROGRAMFILES(x86)%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%COMMONPROGRAMFILES%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%PROGRAMFILES(X86)%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%PROGRAMFILES%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%WINDIR%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%SystemRoot%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                return tmpPath;
            }
            if (SetEnvToPath(res, "%SYSTEMDRIVE%", ref tmpPath, setDoubleQuotes))
            {
                isFound = true;
                // The helper drops the character after the expansion, so this case puts a
                // backslash back after the token: if SYSTEMDRIVE expands to "C:", then "C:\data"
                // yields "[%SYSTEMDRIVE]\data".
                return tmpPath.Replace("[%SYSTEMDRIVE]", "[%SYSTEMDRIVE]\\");
            }

            string quote = setDoubleQuotes ? "\"" : string.Empty;

            // Unmatched input: non-absolute text is returned as given and regains its own quotes;
            // an absolute path is quoted only when setDoubleQuotes is set.
            if (!res.Contains(":\\"))
            {
                if (wasAlreadyQuoted)
                {
                    return "\"" + res + "\"";
                }
                return res;
            }

            return quote + res + quote;
        }

        /// <summary>
        /// Case-insensitive prefix test of parsString against the expansion of env. The input must
        /// be strictly longer, so a bare variable path never matches, and an empty expansion never
        /// matches. On a match, path becomes "[%" + the name without its closing % + "]", followed
        /// by the text after the expansion and one separator character. For example, expansion
        /// "X:\Data" and input "X:\Data\app\a.txt" give "[%APPDATA]app\a.txt".
        /// </summary>
        public static bool SetEnvToPath(string parsString, string env, ref string path, bool setDoubleQuotes)
        {
            string parsStringLower = parsString.ToLower();
            string quote = setDoubleQuotes ? "\"" : string.Empty;

            string envVar = EnvironmentVariables.TryToExpandEnvVar(env);

            if (!string.IsNullOrEmpty(envVar) && parsStringLower.StartsWith(envVar.ToLower()) &&
                parsStringLower.CompareTo(envVar.ToLower()) != 0 && parsString.Length > envVar.Length)
            {
                path =quote + "[" + env.Substring(0, env.Length - 1) + "]" +
                          parsString.Substring(envVar.Length + 1)
                          + quote;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins tokens with "[~]" and returns true. It returns false, leaving arguments untouched,
        /// when value has neither a quote nor a space. The quote test reads value, but the tokens
        /// come from the incoming arguments.
        /// </summary>
        public static bool ArgumentsSplitter(string value, ref string arguments)
        {
            bool res = false;
            if (value.Contains('"'))
            {
                //get arguments isolated between quote; "--log ="C:\out.log""
                Regex argumentRegex = new Regex("(\".*?\")|(\\S+)");
                // Each match is a quoted run or a run of non-space characters; any token
                // containing a quote loses its first and last characters, so `a "b c" d` becomes
                // "a[~]b c[~]d".
                MatchCollection matches = argumentRegex.Matches(arguments);

                arguments = "";
                for (int i = 0; i < matches.Count; i++)
                {
                    string param = matches[i].Value;
                    if (param.Contains('"'))
                    {
                        param = param.Substring(1);
                        param = param.Substring(0, param.Length - 1);
                    }

                    arguments = string.IsNullOrEmpty(arguments) ? param : arguments + "[~]" + param;
                }

                res = true;
            }
            else if (value.Contains(' '))
            {
                // Every single space becomes a separator, so two spaces in a row produce an empty
                // token: "a  b" gives "a[~][~]b".
                arguments = value.Replace(" ", "[~]");
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Uses the machine configuration's variables instead of the fixed list. Sorting by
        /// expansion length first makes the longest matching prefix win, compared ordinally and
        /// ignoring case.
        /// </summary>
        public static string SetEnvToPath(string path, ref bool isFound, bool setDoubleQuotes, bool setSquareBrackets, BusinessLayer.Utils.MachineConfiguration.MachineConfiguration config)
        {
            var environment = config.EnvironmentVariables.OrderByDescending(p => p.Value.Length).ToList().Where(item => path.StartsWith(item.Value, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (environment == null)
            {
                isFound = false;
                return path;
            }

            isFound = true;

            // Unlike the helper above, the separator after the prefix is kept: with USERPROFILE =
            // "C:\Users\x", the input "C:\Users\x\docs" gives "[%USERPROFILE]\docs" or
            // "%USERPROFILE%\docs".
            var result = path.Substring(environment.Value.Length);
            
            if (setSquareBrackets)
            {
                result = "[%" + environment.Name.ToUpper() + "]" + result;
            }
            else
            {
                result = "%" + environment.Name.ToUpper() + "%" + result;
            }
            
            if(setDoubleQuotes)
            {
                result = "\"" + result + "\"";
            }
            
            return result;
            
        }

        /// <summary>
        /// Rewrites each "[#key]" in arg whose key is a DB.File entry owned by a component other
        /// than comp into "[directory]fileName", preferring the long name. Keys owned by comp, or
        /// absent from DB.File, stay as written.
        /// </summary>
        public static string CorrectsKeys(String arg, Identifier comp)
        {
            // Lookbehind and lookahead capture just the key between "[#" and the next "]".
            MatchCollection matches = Regex.Matches(arg, @"(?<=\[#).*?(?=\])");
            foreach (Match match in matches)
            {

                string fileKey = match.Value;

                Identifier fileComponent=null;
                string fileName=null;

                // When no entry has this key, Value is null and the key is skipped.
                if (
                    DB.File.FirstOrDefault(item => item.Key == (Identifier)fileKey).Value != null)
                {
                    fileComponent = DB.File[(Identifier)fileKey].Component_;
                    fileName = String.IsNullOrEmpty(DB.File[(Identifier)fileKey].FileName.Long)
                                    ? DB.File[(Identifier)fileKey].FileName.Short
                                    : DB.File[(Identifier)fileKey].FileName.Long;
                }

                // Components are compared by their string form, ignoring case.
                if (fileComponent!= null && !fileComponent.ToString().Equals(comp.ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    var dir = DB.Component[fileComponent].Directory.ToString();
                    // Replace rewrites every occurrence of this key at once, so a repeated key
                    // later finds nothing left to replace.
                    arg =  arg.Replace("[#" + match.Value + "]", "[" + dir + "]" + fileName);
                }

            }

            return arg;
        }

    }
}
