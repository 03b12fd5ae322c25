/*
 * Parses a .reg file in stages. It reads the text, checks the header to get the editor version,
 * and splits the text into key sections. Then, in parallel, it splits each section into named
 * values and builds one CommonRegistryKey per section, which goes to the repository.
 * SetAndCheckRegistryFile must run before ParseRegistryFile, because it stores the path that
 * ParseRegistryFile reads. Two concurrent dictionaries carry data between the stages, and the
 * cancellation token is checked in every stage.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.Repository;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueChecker;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyValue;
using VALVINEX.CommonRegistryFileParser.BaseRealization.BaseRegistryParser;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryParser;
using VALVINEX.CommonRegistryFileParser.BaseRealization.RegistryValueTypeActivator;
using VALVINEX.CommonRegistryFileParser.BaseRealization.Exceptions;
using VALVINEX.CommonRegistryFileParser.BaseRealization.Helpers.ParserHelpers;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.BaseRegistryParser
{
    public class BaseRegistryFileParser : IRegistryFileParser
    {
        /// <summary>
        /// Receives each finished key through AddRey.
        /// </summary>
        readonly IRepository<CommonRegistryKey, CommonRegistryTreeViewKey> registryRepository;

        /// <summary>
        /// Gets the editor version once per parse and is passed to every value.
        /// </summary>
        readonly IRegistryValueChecker valueChecker;

        CancellationToken cancellationToken;

        string fileName;

        /// <summary>
        /// Uses a StandartRegistryValueChecker as the value checker.
        /// </summary>
        public BaseRegistryFileParser(IRepository<CommonRegistryKey, CommonRegistryTreeViewKey> registryRepository, CancellationToken token)
            : this(registryRepository, new StandartRegistryValueChecker(), token)
        {
        }

        public BaseRegistryFileParser(IRepository<CommonRegistryKey, CommonRegistryTreeViewKey> registryRepository, IRegistryValueChecker valueChecker, CancellationToken token)
        {
            this.registryRepository = registryRepository;

            if (valueChecker == null)
            {
                throw new ArgumentNullException(nameof(valueChecker));
            }

            this.valueChecker = valueChecker;

            this.cancellationToken = token;
            ErrorList = new List<string>();
        }

        public List<string> ErrorList { get; private set; }

        public Action<string> UpdateProgressBarMessage { get; set; }

        /// <summary>
        /// Throws for an empty file, for an unknown header, and when no key section is found. Each
        /// stage finishes before the next one starts.
        /// </summary>
        public void ParseRegistryFile()
        {
            this.ReportProgress($"Reading registry File {Path.GetFileName(this.fileName)} ...");

            int regEditVersion;

            // File.ReadAllText detects the encoding from a byte order mark, which lets UTF-16
            // files be read.
            string content = File.ReadAllText(this.fileName);

            if (string.IsNullOrWhiteSpace(content))
            {
                throw new RegistryFileIsClearException($"Registry file is empty. {this.fileName}");
            }

            // RemoveCommatedLines runs with '#' and ';' before the header test and the section
            // split, so whatever it removes can match neither.
            content = CommentsCleanHelper.RemoveCommatedLines(content, '#', ';');

            // IsMatch is not anchored and its leading group can match nothing, so the header
            // counts wherever it appears. Version 5 is tested first.
            if (Regex.IsMatch(content, @"([ ]*(\r\n)*)Windows Registry Editor Version 5.00", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline))
            {
                regEditVersion = 5;
            }
            else if (Regex.IsMatch(content, @"([ ]*(\r\n)*)REGEDIT4", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline))
            {
                regEditVersion = 4;
            }
            else
            {
                throw new WrongRegistryEditorVersionException($"Header of registry file is incorrect. {this.fileName}");
            }

            // Set before any parallel work starts, so every value is checked against the same
            // version.
            this.valueChecker.RegEditVersion = regEditVersion;

            this.cancellationToken.ThrowIfCancellationRequested();

            ParallelOptions parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };

            this.ReportProgress("Parsing keys...");

            // Maps the key text, without brackets but with a leading '-' for deletions, to the
            // body of its section. A key seen twice gets its bodies joined with CRLF. Keys are
            // compared case-sensitively.
            ConcurrentDictionary<string, string> dictKeys = new ConcurrentDictionary<string, string>();

            Action<string, string> addToDictKey = (keyValue, stringValue) =>
            {
                dictKeys.AddOrUpdate(keyValue, stringValue, (key, tvalue) => { return tvalue + "\r\n" + stringValue; });
            };

            // Matches a line of optional tabs or spaces, an optional '-', bracketed text and a
            // line break. For example, [HKCU\Soft] followed by "a"="1" gives the key HKCU\Soft
            // with the body "a"="1".
            this.NormalizeDictionary(@"^[\t ]*-{0,1}\[.+\][\r\n]+", content, true, addToDictKey);

            if (!dictKeys.Any())
            {
                throw new RegistryFileNotParsedException($"Registry file not parsed. {this.fileName}");
            }

            // Maps each key to a queue of (raw name, raw data) pairs in file order.
            ConcurrentDictionary<string, Queue<Tuple<string, string>>> valuesByKey = new ConcurrentDictionary<string, Queue<Tuple<string, string>>>();

            this.ReportProgress("Parsing values...");

            // Each call builds its own queue, so valuesByKey is the only structure shared between
            // threads.
            Parallel.ForEach(
                dictKeys,
                parallelOptions,
                (item, loopState) =>
                {
                    // A cancelled token also makes Parallel.ForEach stop and throw
                    // OperationCanceledException, and each call checks the token again.
                    if (parallelOptions.CancellationToken.IsCancellationRequested)
                    {
                        loopState.Break();
                    }

                    this.ParceRegistryValues(valuesByKey, parallelOptions.CancellationToken, item);
                });

            this.ReportProgress("Create registry keys...");

            // Builds one key object per entry, in no fixed order between keys.
            Parallel.ForEach(
                valuesByKey,
                parallelOptions,
                (key, loopState) =>
                {
                    if (parallelOptions.CancellationToken.IsCancellationRequested)
                    {
                        loopState.Break();
                    }

                    this.CreateRegistryKeysAndValues(parallelOptions.CancellationToken, key);
                });
        }

        /// <summary>
        /// Only checks that the file exists and stores the path; it reads no content.
        /// </summary>
        public void SetAndCheckRegistryFile(string regFileName)
        {
            if (!File.Exists(regFileName))
            {
                throw new FileNotFoundException("File Not Found");
            }

            this.fileName = regFileName;
        }

        /// <summary>
        /// Dequeues the values in file order, unescapes each name, joins the data lines,
        /// initializes the value and adds it. Then one repository call is made per key.
        /// </summary>
        void CreateRegistryKeysAndValues(CancellationToken token, KeyValuePair<string, Queue<Tuple<string, string>>> key)
        {
            CommonRegistryKey registryKey = new CommonRegistryKey(key.Key);
            token.ThrowIfCancellationRequested();

            while (key.Value.Count > 0)
            {
                Tuple<string, string> value = key.Value.Dequeue();
                token.ThrowIfCancellationRequested();

                // Backslash-newline continuations are removed before bare line breaks; otherwise
                // the backslash would remain. For example, hex:01,\ followed by a line break and "
                // 02" becomes hex:01,  02, with the spaces kept.
                StringBuilder sbValue = new StringBuilder(value.Item2).Replace("\\\r\n", string.Empty).Replace("\\\n", string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty);

                // In the name, \\ becomes \ and \" becomes ".
                CommonRegistryKeyValue regSubValue = new CommonRegistryKeyValue(new StringBuilder(value.Item1).Replace(@"\\", @"\").Replace("\\\"", "\"").ToString(), sbValue.ToString(), this.valueChecker, registryKey.FullPath);      // change both "\\" and "\"
                // InitializeRegValue runs before the value is added to the key.
                regSubValue.InitializeRegValue();
                registryKey.AddValue(regSubValue);
            }

            this.registryRepository.AddRey(registryKey);
        }

        /// <summary>
        /// Serves both levels: key sections, where the braces are stripped, and value lines. For
        /// each match, the trimmed match text becomes the name and the text up to the next match
        /// becomes the body. Any failure is rethrown with the text of the match that caused it.
        /// </summary>
        void NormalizeDictionary(string searchPattern, string content, bool stripeBraces, Action<string, string> addAction)
        {
            if (addAction == null)
            {
                throw new ArgumentNullException(nameof(addAction));
            }

            foreach (Match pair in Regex.Matches(content, searchPattern, RegexOptions.Multiline | RegexOptions.Compiled))
            {
                try
                {
                    string keyValue = pair.Value;
                    keyValue = keyValue.TrimEnd('\r', '\n');

                    // Value matches end with '=', which is dropped, so "Path"= becomes "Path".
                    if (keyValue[keyValue.Length - 1] == '=')
                    {
                        keyValue = keyValue.Substring(0, keyValue.Length - 1);
                    }

                    bool isDeleteRecord = false;

                    // The '-' is taken off before the braces are stripped and put back afterwards.
                    // This way both -[HKCU\X] and [-HKCU\X] become -HKCU\X.
                    if (keyValue.StartsWith("-"))
                    {
                        keyValue = keyValue.Substring(1, keyValue.Length - 1);
                        isDeleteRecord = true;
                    }

                    if (stripeBraces)
                    {
                        keyValue = StripeBraces(keyValue);
                    }

                    if (isDeleteRecord)
                    {
                        keyValue = "-" + keyValue;
                    }

                    // The @ name stands for the default value and becomes an empty name.
                    if (keyValue.Trim().Equals("@", StringComparison.Ordinal))
                    {
                        keyValue = string.Empty;
                    }
                    else
                    {
                        keyValue = StripeLeadingChars(keyValue, '"');
                    }

                    string stringValue;

                    int startpoint = pair.Index + pair.Length;
                    Match tmpMatch = pair.NextMatch();
                    // The body runs from the end of this match to the start of the next one, or to
                    // the end of the content. For [A], then "x"="1", then [B], the body of A is
                    // "x"="1" once trailing line breaks are trimmed.
                    int substringLenght = (tmpMatch.Success ? tmpMatch.Index : content.Length) - startpoint;

                    stringValue = content.Substring(startpoint, substringLenght);
                    stringValue = stringValue.TrimEnd('\r', '\n');

                    addAction.Invoke(keyValue, stringValue);
                }
                catch (Exception e)
                {
                    throw new Exception($"Exception thrown on processing string {pair.Value}", e);
                }
            }
        }

        /// <summary>
        /// Splits one section body into value entries. The results go under the section's key in
        /// the shared dictionary.
        /// </summary>
        void ParceRegistryValues(ConcurrentDictionary<string, Queue<Tuple<string, string>>> valuesByKey, CancellationToken token, KeyValuePair<string, string> item)
        {
            token.ThrowIfCancellationRequested();

            Queue<Tuple<string, string>> dictValues = new Queue<Tuple<string, string>>();

            Action<string, string> addToQue = (keyValue, stringValue) =>
            {
                dictValues.Enqueue(new Tuple<string, string>(keyValue, stringValue));
            };

            // A value line starts, after optional tabs or spaces, with a quoted name or @ followed
            // by '='. Everything up to the next such line, continuation lines included, becomes
            // that value's data.
            this.NormalizeDictionary(@"^[\t ]*("".+""|@)=", item.Value, false, addToQue);

            valuesByKey.AddOrUpdate(item.Key, dictValues, (key, tvalue) =>
            {
                while (dictValues.Count > 0)
                {
                    tvalue.Enqueue(dictValues.Dequeue());
                }

                return null;
            });
        }

        /// <summary>
        /// Does nothing when no callback is set.
        /// </summary>
        void ReportProgress(string message)
        {
            if (this.UpdateProgressBarMessage != null)
            {
                this.UpdateProgressBarMessage.Invoke(message);
            }
        }

        /// <summary>
        /// Trims the line, then removes one outer pair of brackets, so [] becomes an empty string.
        /// Text without both brackets is returned trimmed.
        /// </summary>
        string StripeBraces(string sLine)
        {
            string line = sLine.Trim();
            if ((line.Length > 1) && (line[0] == '[') && (line[line.Length - 1] == ']'))
            {
                return line.Substring(1, line.Length - 2);
            }
            else
            {
                return line;
            }
        }

        string StripeLeadingChars(string sLine, string leadChar)
        {
            string line = sLine.Trim();
            if (line.StartsWith(leadChar) & line.EndsWith(leadChar))
            {
                return line.Substring(1, line.Length - 2);
            }
            else
            {
                return line;
            }
        }

        /// <summary>
        /// Needs at least two characters, so a lone quote is returned unchanged. Only one
        /// surrounding pair is removed.
        /// </summary>
        string StripeLeadingChars(string sLine, char leadChar)
        {
            string line = sLine.Trim();
            if ((line.Length > 1) && (line[0] == leadChar) && (line[line.Length - 1] == leadChar))
            {
                return line.Substring(1, line.Length - 2);
            }
            else
            {
                return line;
            }
        }
    }
}
