/*
 * Gives a ParseableString whose Encoded and Unencoded are get-only through this type, with the
 * value set once at construction.
 */
namespace Lorvevo.LibV.Data
{
    public class ReadOnlyParseableString : ParseableString
    {
        internal ReadOnlyParseableString(string data, bool isEncoded, AppVPackage package, ParseContext parseContext)
            : this(data, isEncoded, package.Parser, parseContext) { }
        internal ReadOnlyParseableString(string data, bool isEncoded, VariableParser parser, ParseContext parseContext)
            : base(data, isEncoded, parser, parseContext) { }
        internal ReadOnlyParseableString(IParseableString fromParseableString)
            : base(fromParseableString) { }

        /// <summary>
        /// These properties hide the base ones rather than override them, so a reference typed as
        /// ParseableString can still set them.
        /// </summary>
        public new string Encoded { get { return base.Encoded; } }

        public new string Unencoded { get { return base.Unencoded; } }
    }
}
