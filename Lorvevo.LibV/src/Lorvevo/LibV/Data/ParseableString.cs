using System;
namespace Lorvevo.LibV.Data
{
    /// <summary>
    /// A string that stores the parsed and unparsed version.  
    /// 
    /// WARNING : This is a mix of two string implementations, the old style
    /// string that dealt with both encoded and unencoded and the newer ParseableString
    /// implementation that is intended to deal with only unencoded.
    /// </summary>
    public class ParseableString : IParseableString, System.ICloneable
    {
        /// <summary>
        /// Triggers call on modify data, careful to hide to avoid before file load without package variable registration
        /// </summary>
        private EventHandler<ParseableStringModifyEventArgs> modifyDataEventHandler;

        /// <summary>
        /// Only the encoded form is stored, and Unencoded is decoded again on every read, so each
        /// read costs a parser call.
        /// </summary>
        private VariableParser parser;
        private ParseContext parseContext;
        private string encodedValue;

        /// <summary>
        /// Gets/Sets the value after decoding encoded variables that the parser allows decoding on
        /// </summary>
        public string Unencoded
        {
            get
            {
                // Null and empty are returned as they are and never reach the parser.
                if (string.IsNullOrEmpty(encodedValue))
                    return encodedValue;
                return parser.DecodeString(encodedValue, parseContext);
            }
            set
            {
                // The old values are captured before the field changes, so handlers see the
                // previous and the new state together. The value is encoded twice, once for the
                // event arguments and once for storage.
                ParseableStringModifyEventArgs modifyArgs = new ParseableStringModifyEventArgs(Encoded, 
                    Unencoded, parser.EncodeString(value), value);
                encodedValue = parser.EncodeString(value);
                if (modifyDataEventHandler != null)
                    modifyDataEventHandler(this, modifyArgs);
            }
        }

        /// <summary>
        /// Gets/Sets the encoded value that will be encoded at a later time for unencoded variables
        /// </summary>
        public string Encoded
        {
            get { return encodedValue; }
            set
            {
                // The value is decoded here without the parse context, while the Unencoded getter
                // decodes with it, so the two decoded results can differ.
                ParseableStringModifyEventArgs modifyArgs = new ParseableStringModifyEventArgs(Encoded, Unencoded,
                   value, parser.DecodeString(value));
                encodedValue = value;
                if (modifyDataEventHandler != null)
                    modifyDataEventHandler(this, modifyArgs);
            }
        }

        /// <summary>
        /// Sets the stored value without raising the modify event, for loading data before any
        /// handler should run.
        /// </summary>
        internal void SetEncodedData(string encodedData)
        {
            this.encodedValue = encodedData;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        protected ParseableString() { }
        /// <summary>
        /// Clone constructor
        /// </summary>
        protected ParseableString( IParseableString fromParseableString )
        {
            // Parser and context are copied only from a ParseableString. For other
            // IParseableString sources they stay null, and Unencoded will then fail on any
            // non-empty value.
            if (fromParseableString is ParseableString)
            {
                this.parseContext = ((ParseableString)fromParseableString).parseContext;
                this.parser = ((ParseableString)fromParseableString).parser;
            }
            // A null source leaves the copy null, so IsNull is kept across the clone.
            if (fromParseableString.Encoded != null)
                this.encodedValue = fromParseableString.Encoded.Clone() as string;
        }

        /// <summary>
        /// Constructor for string with argument parser AppVPackage.Parser
        /// </summary>
        /// <param name="stringData">encoded stringData if isEncoded is true, else plain text</param>
        /// <param name="isEncoded">If true, string data is encoded, else data is plain</param>
        /// <param name="package">package.Parser to be used for the string</param>
        /// <param name="parseContext">Context used for parsing, used to get GlobalVariables</param>
        public ParseableString(string stringData, bool isEncoded, AppVPackage package,
            ParseContext parseContext) : this(stringData, isEncoded, package.Parser, parseContext) { }
        /// <summary>
        /// Takes the handler before the initial value is set, so the constructor's own assignment
        /// already raises the event.
        /// </summary>
        internal ParseableString(string stringData, bool isEncoded, AppVPackage package,
            ParseContext parseContext, EventHandler<ParseableStringModifyEventArgs> modifyDataEventHandler)
            : this(stringData, isEncoded, package.Parser, parseContext, modifyDataEventHandler) { }

        /// <summary>
        /// Constructor for string with given parser and stringData is encoded
        /// </summary>
        /// <param name="stringData">encoded stringData if isEncoded is true, else plain text</param>
        /// <param name="isEncoded">If true, string data is encoded, else data is plain</param>
        /// <param name="parser">Variable parser to be used for encoding and decoding the string</param>
        /// <param name="parseContext">Context used for parsing, used to get GlobalVariables</param>
        public ParseableString(string stringData, bool isEncoded, VariableParser parser, ParseContext parseContext)
        {
            // Parser and context must be set before the value, because both setters call the
            // parser.
            this.parser = parser;
            this.parseContext = parseContext;
            if (isEncoded)
                Encoded = stringData;
            else
                Unencoded = stringData;
        }
        /// <summary>
        /// Constructor for string with given parser and stringData is encoded
        /// </summary>
        /// <param name="stringData">encoded stringData if isEncoded is true, else plain text</param>
        /// <param name="isEncoded">If true, string data is encoded, else data is plain</param>
        /// <param name="parser">Variable parser to be used for encoding and decoding the string</param>
        /// <param name="parseContext">Context used for parsing, used to get GlobalVariables</param>
        internal ParseableString(string stringData, bool isEncoded, VariableParser parser, ParseContext parseContext, EventHandler<ParseableStringModifyEventArgs> modifyDataEventHandler)
        {
            // The handler is stored first, so assigning the initial value below raises it once.
            this.modifyDataEventHandler = modifyDataEventHandler;
            this.parser = parser;
            this.parseContext = parseContext;
            if (isEncoded)
                Encoded = stringData;
            else
                Unencoded = stringData;
        }

        /// <summary>
        /// Gets encoded string
        /// </summary>
        /// <returns>Encoded string</returns>
        public override string ToString() { return this.encodedValue; }

        /// <summary>
        /// Gets whether or not the underlying encoded string is null or empty
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(this.encodedValue); } }

        /// <summary>
        /// Gets whether or not the underlying encoded string is null
        /// </summary>
        public bool IsNull { get { return this.encodedValue == null; } }

        /// <summary>
        /// Creates new ParseableString based off the current instance
        /// </summary>
        /// <returns>New object which mirrors the current instance</returns>
        public ParseableString Clone() { return new ParseableString(this); }
        object System.ICloneable.Clone(){ return Clone(); }
    }
}
