/*
 * Drops blank lines and comment lines from text and returns the remaining lines, indentation kept.
 * A line counts as a comment when its first non-whitespace character is one of the given symbols.
 */
using System.IO;
using System.Linq;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Helpers.ParserHelpers
{
    internal static class CommentsCleanHelper
    {
        public static string RemoveCommatedLines(string content, params char[] commentSymbols)
        {
            using (StringReader reader = new StringReader(content))
            {
                using (StringWriter writer = new StringWriter())
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string lineToCheck = line.Trim();

                        if (lineToCheck.Length == 0)
                        {
                            continue;
                        }

                        // With ';' as the symbol, "  ; note" is dropped but "a=1 ; x" is kept. If
                        // no symbols are passed, Any is false for every line, so only blank lines
                        // are removed.
                        if (!commentSymbols.Any(comment => lineToCheck[0] == comment))
                        {
                            // The untrimmed line is written, and WriteLine ends it with the
                            // writer's NewLine, so the input's line endings are replaced.
                            writer.WriteLine(line);
                        }
                    }

                    writer.Flush();
                    return writer.ToString();
                }
            }
        }
    }
}
