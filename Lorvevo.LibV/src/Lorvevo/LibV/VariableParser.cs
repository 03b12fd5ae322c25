using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Helpers;

namespace Lorvevo.LibV
{
    /// <summary>
    /// Encodes machine paths into the App-V path tokens (e.g. C:\Program Files\x becomes
    /// [{ProgramFilesX64}]\x) and decodes them back, with the folders of the machine it runs on.
    /// </summary>
    public class VariableParser
    {
        /// <summary>
        /// Token and the alias that resolves it (empty: the known folder named by the token;
        /// %%VAR%%: an environment variable; LibV-*: package root and user SID). Order decides
        /// between tokens that resolve to the same path.
        /// </summary>
        private static readonly string[,] Tokens =
        {
            { "[{AppVPackageRoot}]", "LibV-PackageRoot" },
            { "[{AppVCurrentUserSID}]", "LibV-SID" },
            { "[{ProgramFilesCommonX64}]", "" },
            { "[{ProgramFilesCommonX86}]", "" },
            { "[{ProgramFilesX64}]", "" },
            { "[{ProgramFilesX86}]", "" },
            { "[{SystemX86}]", "" },
            { "[{System}]", "" },
            { "[{Windows}]", "%%SystemRoot%%" },
            { "[{Fonts}]", "" },
            { "[{Common AppData}]", "%%ProgramData%%" },
            { "[{Common Desktop}]", "" },
            { "[{Common Programs}]", "" },
            { "[{Common Startup}]", "" },
            { "[{Common Start Menu}]", "" },
            { "[{Common Templates}]", "" },
            { "[{PublicDocuments}]", "" },
            { "[{Public}]", "%%PUBLIC%%" },
            { "[{LocalAppDataLow}]", "" },
            { "[{LocalAppData}]", "%%LOCALAPPDATA%%" },
            { "[{AppData}]", "%%APPDATA%%" },
            { "[{Programs}]", "" },
            { "[{Startup}]", "" },
            { "[{Start Menu}]", "" },
            { "[{Desktop}]", "" },
            { "[{Personal}]", "" },
            { "[{Favorites}]", "" },
            { "[{Templates}]", "" },
            { "[{SendTo}]", "" },
            { "[{Recent}]", "" },
            { "[{Cookies}]", "" },
            { "[{History}]", "" },
            { "[{Profile}]", "%%USERPROFILE%%" }
        };

        private readonly AppVPackage package;
        private readonly List<KeyValuePair<string, ResolvedFolderPath>> variables = new List<KeyValuePair<string, ResolvedFolderPath>>();
        private readonly List<ResolvedToken> resolved = new List<ResolvedToken>();

        /// <summary>A token with the path it stands for here and the patterns that find either in a text.</summary>
        private sealed class ResolvedToken
        {
            internal readonly string Token, Path;
            internal readonly Regex PathPattern, TokenPattern;

            internal ResolvedToken(string token, string path)
            {
                Token = token;
                Path = path;
                if (path == null)
                    return;
                // a path matches where the next character does not continue a name (C:\Users\pat, not C:\Users\pat2)
                PathPattern = new Regex(Regex.Escape(path) + @"(?=$|[^\w.])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                TokenPattern = new Regex(Regex.Escape(token), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }

        private VariableParser(AppVPackage package)
        {
            this.package = package;
        }

        internal static bool IsX64
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        internal static string CurrentSid
        {
            get
            {
                try
                {
                    return WindowsIdentity.GetCurrent().User.Value;
                }
                catch (Exception ex)
                {
                    InternalLogStore.Record(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// A parser for the package (its root folder gives [{AppVPackageRoot}]); a null package
        /// leaves that token unresolved.
        /// </summary>
        public static VariableParser CreateParser(AppVPackage package)
        {
            var parser = new VariableParser(package);
            parser.Refresh(null);
            return parser;
        }

        /// <summary>
        /// Resolves every token again; packageRootPath replaces the package's root folder when given.
        /// </summary>
        public void Refresh(string packageRootPath)
        {
            variables.Clear();
            for (int i = 0; i < Tokens.GetLength(0); i++)
            {
                variables.Add(new KeyValuePair<string, ResolvedFolderPath>(Tokens[i, 0],
                    new ResolvedFolderPath(Tokens[i, 0], Tokens[i, 1], ParseContext.VirtualFilesystem)));
            }
            resolved.Clear();
            foreach (var variable in variables)
                resolved.Add(new ResolvedToken(variable.Key, Resolve(variable.Value)));
            ApplyPackageStructure(packageRootPath);
        }

        /// <summary>
        /// Points [{AppVPackageRoot}] at the root folder of the package's virtual file system.
        /// </summary>
        public void ApplyPackageStructure()
        {
            ApplyPackageStructure(null);
        }

        private void ApplyPackageStructure(string packageRootPath)
        {
            if (packageRootPath == null && package != null && package.VirtualEnvironment != null && package.VirtualEnvironment.Filesystem != null)
                packageRootPath = package.VirtualEnvironment.Filesystem.RootPath;
            if (string.IsNullOrEmpty(packageRootPath))
                return;
            variables[0].Value.FullPath = packageRootPath.TrimEnd('\\');
            resolved[0] = new ResolvedToken(variables[0].Key, Resolve(variables[0].Value));
        }

        /// <summary>
        /// The path a token stands for on this machine, or null where it cannot be resolved.
        /// </summary>
        private static string Resolve(ResolvedFolderPath variable)
        {
            string path;
            try
            {
                path = variable.FullPath;
            }
            catch (Exception ex)
            {
                // the known-folder API is not there (not Windows)
                InternalLogStore.Record(ex);
                return null;
            }
            if (string.IsNullOrEmpty(path) || path == variable.Alias || path.Contains("%") || path == "Not specified.")
                return null;
            return path.TrimEnd('\\');
        }

        /// <summary>The tokens that resolve on this machine, with the paths they stand for.</summary>
        public IDictionary<string, string> ActiveMappings
        {
            get
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var token in Resolved(ParseContext.VirtualFilesystem))
                    result[token.Token] = token.Path;
                return result;
            }
        }

        /// <summary>The tokens that resolve here, with their paths; the user SID only in the registry.</summary>
        private List<ResolvedToken> Resolved(ParseContext context)
        {
            var result = new List<ResolvedToken>(resolved.Count);
            foreach (var token in resolved)
                if (token.Path != null && (token.Token != "[{AppVCurrentUserSID}]" || context == ParseContext.VirtualRegistry))
                    result.Add(token);
            return result;
        }

        /// <summary>
        /// Replaces each machine path in the text by its token; where paths nest, the longest wins.
        /// </summary>
        public string EncodeString(string unencoded, ParseContext context = ParseContext.VirtualFilesystem)
        {
            if (string.IsNullOrEmpty(unencoded))
                return unencoded;
            var candidates = Resolved(context);
            // stable sort: longest path first, list order between equal paths
            var ordered = new List<ResolvedToken>(candidates);
            ordered.Sort((a, b) => b.Path.Length != a.Path.Length ? b.Path.Length.CompareTo(a.Path.Length) : candidates.IndexOf(a).CompareTo(candidates.IndexOf(b)));
            string result = unencoded;
            foreach (var token in ordered)
                result = token.PathPattern.Replace(result, token.Token.Replace("$", "$$"));
            return result;
        }

        /// <summary>
        /// Replaces each token in the text by the path it stands for; tokens that cannot be resolved
        /// here stay as they are.
        /// </summary>
        public string DecodeString(string encoded, ParseContext context = ParseContext.VirtualFilesystem)
        {
            if (string.IsNullOrEmpty(encoded) || encoded.IndexOf("[{", StringComparison.Ordinal) < 0)
                return encoded;
            string result = encoded;
            foreach (var token in Resolved(context))
            {
                if (result.IndexOf(token.Token, StringComparison.OrdinalIgnoreCase) >= 0)
                    result = token.TokenPattern.Replace(result, token.Path.Replace("$", "$$"));
            }
            return result;
        }
    }
}
