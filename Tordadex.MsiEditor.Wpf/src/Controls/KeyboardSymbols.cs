using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Unshifted characters for the digit and OEM key names of System.Windows.Input.Key. Paired
    /// names such as Oem1 and OemSemicolon are aliases for one key and share a value. Per the
    /// comments, the OEM characters match a US layout, so other layouts may type something else.
    /// </summary>
    public static class KeyboardSymbols
    {
        public const string D0 = "0";
        public const string D1 = "1";
        public const string D2 = "2";
        public const string D3 = "3";
        public const string D4 = "4";
        public const string D5 = "5";
        public const string D6 = "6";
        public const string D7 = "7";
        public const string D8 = "8";
        public const string D9 = "9";
        public const string Oem1 = ";"; // ";:" for US
        public const string OemSemicolon = ";"; // ";:" for US
        public const string OemPlus = "=";         // "+" any country
        public const string OemComma = ",";         // "," any country
        public const string OemMinus = "-";       // "-" any country
        public const string OemPeriod = "."; // ".>" any country
        public const string Oem2 = "/"; // "/?" for US
        public const string OemQuestion = "/"; // "/?" for US
        public const string Oem3 = "`"; // "`~" for US
        public const string OemTilde = "`"; // "`~" for US
        public const string Oem4 = "["; // "[{" for US
        public const string OemOpenBrackets = "["; // "[{" for US
        public const string Oem5 = @"\"; // "\|" for US
        public const string  OemPipe= @"\"; // "\|" for US
        public const string Oem6 = "]"; // "]}" for US
        public const string OemCloseBrackets = "]"; // "]}" for US
        public const string Oem7 = "'"; // "'\"" for US
        public const string OemQuotes = "'"; // "'\"" for US
        /// <summary>
        /// The extra key on 102-key keyboards types the same backslash as Oem5 here.
        /// </summary>
        public const string Oem102 = @"\"; // "\|" for Non-US(102 Key)
        public const string OemBackslash = @"\"; // "\|" for Non-US(102 Key)
    }
}
