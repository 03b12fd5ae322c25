namespace LorveVo.LibV.Metadata.Sprj
{
    using LorveVo.LibV.Metadata.Structures;

    /// <summary>
    /// Serves as a means for binding to substitution/exclusion elements in an SPRJ file.
    /// </summary>
    public abstract class SprjParserItemElement
    {
        private string pattern;

        /// <summary>
        /// Gets or sets the file system pattern to parse.
        /// </summary>
        public string Pattern
        {
            get { return pattern; }
            set { pattern = value; }
        }

        /// <summary>
        /// Type records whether the pattern applies to system or user data; the derived classes
        /// serialise it as PSR_DataSystem or PSR_DataUser.
        /// </summary>
        private SprjParserItemType type;

        /// <summary>
        /// Gets or sets the element's type.
        /// </summary>
        public SprjParserItemType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Context is virtual so a derived class can override it; the constructor assigns it
        /// through the property, so such an override runs during base construction.
        /// </summary>
        private SprjParserItemContext context;

        /// <summary>
        /// Gets or sets the context of the element.
        /// </summary>
        public virtual SprjParserItemContext Context
        {
            get { return context; }
            set { context = value; }
        }

        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SprjParserItemElement"/> class.
        /// </summary>
        /// <param name="pattern">The naming pattern to filter or replace.</param>
        /// <param name="context">The context of the pattern.</param>
        /// <param name="type">The type of the pattern (system or user data).</param>
        protected SprjParserItemElement(string pattern, SprjParserItemContext context, SprjParserItemType type)
        {
            // All three values are stored without validation; checking them is left to the XML
            // readers in the derived classes.
            this.Pattern = pattern;
            this.Context = context;
            this.Type = type;
        }

        #endregion
    }
}
