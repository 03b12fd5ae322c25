/*
 * Rewrites an error message that carries a four-digit code after "1:" into a readable sentence. It
 * looks the code up in a fixed table of templates and fills their [2], [3] and [4] placeholders
 * with the text after "2:", "3:" and "4:" in the same message. Format is the only entry point and
 * reads only static, read-only state, so it needs no call order. A message with no recognised code
 * comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DataLayer
{
	public class ErrorFormatter
	{
        /// <summary>
        /// Keys are bare four-digit codes with no whitespace, and lookups are exact string matches.
        /// </summary>
        private static readonly Dictionary<string, string> _errorMessages = new Dictionary<string, string>() {
			{"2200", "Database: [2]. Database object creation failed, mode = [3]."},
			{"2203", "Database: [2]. Cannot open database file. System error [3]."},
			{"2204", "Database: [2]. Table already exists: [3]."},
			{"2205", "Database: [2]. Table does not exist: [3]."},
			{"2206", "Database: [2]. Table could not be dropped: [3]."},
			{"2210", "Database: [2]. Invalid update data type in column [3]."},
			{"2211", "Database: [2]. Could not create database table [3]."},
			{"2212", "Database: [2]. Database not in writable state."},
			{"2218", "Database: [2]. Table name not supplied."},
			{"2219", "Database: [2]. Invalid Installer database format."},
			{"2259", "Database: [2] Table(s) Update failed."},
			{"2227", "Database: [2]. Invalid identifier '[3]' in SQL query: [4]." },
			{"2228", "Database: [2]. Unknown table '[3]' in SQL query: [4]." },
			{"2229", "Database: [2]. Could not load table '[3]' in SQL query: [4]."},
			{"2230", "Database: [2]. Repeated table '[3]' in SQL query: [4]." },
			{"2231", "Database: [2]. Missing ')' in SQL query: [3]." },
			{"2232", "Database: [2]. Unexpected token '[3]' in SQL query: [4]." },
			{"2233", "Database: [2]. No columns in SELECT clause in SQL query: [3]."},
			{"2234", "Database: [2]. No columns in ORDER BY clause in SQL query: [3]." },
			{"2235", "Database: [2]. Column '[3]' not present or ambiguous in SQL query: [4]." },
			{"2236", "Database: [2]. Invalid operator '[3]' in SQL query: [4]."},
			{"2237", "Database: [2]. Invalid or missing query string: [3]." },
			{"2238", "Database: [2]. Missing FROM clause in SQL query: [3]."},
			{"2239", "Database: [2]. Insufficient values in INSERT SQL statement."},
			{"2240", "Database: [2]. Missing update columns in UPDATE SQL statement."},
			{"2241", "Database: [2]. Missing insert columns in INSERT SQL statement."},
			{"2242", "Database: [2]. Column '[3]' repeated." },
			{"2243", "Database: [2]. No primary columns defined for table creation."},
			{"2244", "Database: [2]. Invalid type specifier '[3]' in SQL query [4]." },
			{"2258", "Database: [2]. Type mismatch in parameter: [3]."}
        };

        /// <summary>
        /// The code needs whitespace on both sides, so "1: 2205 " matches but "1:2205," does not.
        /// The capture keeps those spaces, which is why it is trimmed before the lookup.
        /// </summary>
        private static readonly Regex _re = new Regex(@"1:(?<errorNum>\s\d{4}\s)", RegexOptions.ExplicitCapture);

		/// <summary>
		/// Tries the three-parameter pattern first and falls back to two. For "1: 2205 2: Main 3:
		/// Users" there is no "4:", so the second pattern yields "Database: Main. Table does not
		/// exist: Users."
		/// </summary>
		public static string Format(string message)
		{
			Match m = _re.Match(message);
			if (!m.Success)
				return message;

            string template;
            string errNum = m.Groups["errorNum"].Value.Trim();
            if (!_errorMessages.TryGetValue(errNum, out template))
                return message;

            //3 Parameters
			Regex re = new Regex(@"2:(?<param2>.*)3:(?<param3>.*)4:(?<param4>.*)", RegexOptions.ExplicitCapture);

			// Match Item using the re
			m = re.Match(message);

			// The captures are greedy and "." stops at a newline, so all markers must sit on one
			// line. If a parameter's own text contains "3:" or "4:", the split point shifts.
			if (m.Success)
			{
				// If the template lacks a placeholder, that Replace has no effect, so extra
				// parameters are silently dropped.
				message = template;
				message = message.Replace("[2]", m.Groups["param2"].Value.Trim());
				message = message.Replace("[3]", m.Groups["param3"].Value.Trim());
				message = message.Replace("[4]", m.Groups["param4"].Value.Trim());

				return message;
			}

			//2 Parameters
			re = new Regex(@"2:(?<param2>.*)3:(?<param3>.*)", RegexOptions.ExplicitCapture);
			
			// Match Item using the re
			m = re.Match(message);

			if (m.Success)
			{
				message = template;
				message = message.Replace("[2]", m.Groups["param2"].Value.Trim());
				message = message.Replace("[3]", m.Groups["param3"].Value.Trim());

				return message;
			}

			// The code was known but no "2:"…"3:" sequence was found, so the raw message is
			// returned rather than the unfilled template.
			return message;
		}
    }
}
