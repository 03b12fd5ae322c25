/*
 * Holds regular-expression patterns for value lines, for key header lines (which may start with a
 * minus), and for the two registry-editor file headers.
 */
namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Constants
{
    public class RegEditVersionConstants
    {
        public const string ParseRegKeyValuesPattern =
            "^[\t ]*(\".+\"|@)=";

        public const string ParseRegKeysPattern = "^[\t ]*-{0,1}\\[.+\\][\r\n]+";

        public const string RegistryEditorVersion4 = "([ ]*(\r\n)*)REGEDIT4";
        public const string RegistryEditorVersion5 = "([ ]*(\r\n)*)Windows Registry Editor Version 5.00";

    }
}
