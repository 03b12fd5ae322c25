/*
 * Expands the first %NAME% token in a string from the process environment, where NAME holds word
 * characters or parentheses. The two constants give the user-profile and all-users-profile tokens.
 */
using System;
using System.Text.RegularExpressions;

namespace BusinessLayer.Utils
{
    public class EnvironmentVariables
    {
        public const string UserProfile = "%USERPROFILE%";
        public const string AllUsersProfile = "%ALLUSERSPROFILE%";

        public static string TryToExpandEnvVar(string variable)
        {
            if (variable == null)
            {
                throw new ArgumentNullException("variable");
            }

            var regex = new Regex("%([\\(\\)\\w]+)%");
            var regexMatch = regex.Match(variable);
            if (regexMatch.Success && regexMatch.Value != null)
            {
                // Every copy of the matched token is replaced, but later differently named tokens
                // stay. An unset variable yields empty text, so "%NOPE%\x" becomes "\x".
                return variable.Replace(regexMatch.Value, Environment.GetEnvironmentVariable(regexMatch.Groups[1].Value) ?? string.Empty);
            }
            return variable;
        }
    }
}
