/*
 * Holds one substitution entry of an SPRJ file, a pattern with its replacement, and converts it to
 * and from a SUBSTITUTION XML element. ToXml writes pattern, replacement and text tokens for
 * context and type; FromXml reads the four attributes back, maps the tokens to enum values and
 * constructs a new instance. Errors while building or reading the attributes are rethrown as
 * SprjFileException with the original as inner exception, and a null node gives a null result.
 */
namespace LorveVo.LibV.Metadata.Sprj
{
    using System;
    using System.Xml;
    using LorveVo.LibV.Metadata.Exceptions;
    using LorveVo.LibV.Metadata.Structures;

    /// <summary>
    /// Contains information on a substitution entry.
    /// </summary>
    public class SprjSubstitutionElement : SprjParserItemElement
    {
        /// <summary>
        /// Stored as given; neither the constructor nor the setter checks the value.
        /// </summary>
        private string replacement;

        /// <summary>
        /// Gets or sets the replacement path.
        /// </summary>
        public string Replacement
        {
            get { return replacement; }
            set { replacement = value; }
        }

        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SprjSubstitutionElement"/> class.
        /// </summary>
        /// <param name="pattern">The naming pattern to filter or replace.</param>
        /// <param name="replacement">The replaced form of the pattern.</param>
        /// <param name="context">The context of the pattern.</param>
        /// <param name="type">The type of the pattern (system or user data).</param>
        public SprjSubstitutionElement(string pattern, string replacement, SprjParserItemContext context,
            SprjParserItemType type)
            : base(pattern, context, type)
        {
            this.Replacement = replacement;
        }

        #endregion

        /// <summary>
        /// Creates a string representation of the SprjParserItemElement.
        /// </summary>
        /// <returns>A string representation of the item.</returns>
        public override string ToString()
        {
            // For pattern "a", replacement "b", context Both and type System this returns "a -> b
            // (context: Both, type: System)".
            return String.Concat(this.Pattern, " -> ", this.Replacement, " (context: ",
                this.Context, ", type: ", this.Type, ")");
        }

        #region Interface

        /// <summary>
        /// The returned element belongs to doc but is not attached to any node, so the caller has
        /// to append it; attributes are written as Pattern, Replacement, Context, Type.
        /// </summary>
        internal System.Xml.XmlElement ToXml(XmlDocument doc)
        {
            XmlElement retVal;

            // return structure:
            // <SUBSTITUTION Pattern="(pattern)" Replacement="(replacement)" Context="(context)"
            // Type="(PSR_DataSystem|PSR_DataUser)" />
            retVal = doc.CreateElement("SUBSTITUTION");

            try {

                XmlAttribute at = doc.CreateAttribute("Pattern");
                at.InnerText = this.Pattern;
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("Replacement");
                at.InnerText = this.Replacement;
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("Context");
                // Substitutions use the MAP tokens, which FromXml in this class expects; any other
                // context value leaves the attribute with empty text.
                switch (this.Context) {
                    case SprjParserItemContext.VirtualFilesystem:
                        at.InnerText = "VFS_MAP";
                        break;
                    case SprjParserItemContext.VirtualRegistry:
                        at.InnerText = "VRG_MAP";
                        break;
                    case SprjParserItemContext.Both:
                        at.InnerText = "MAP_BOTH";
                        break;
                    default:
                        break;
                }
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("Type");
                // The same type tokens as for exclusions are written; an unlisted type value
                // leaves this attribute empty.
                switch (this.Type) {
                    case SprjParserItemType.System:
                        at.InnerText = "PSR_DataSystem";
                        break;
                    case SprjParserItemType.User:
                        at.InnerText = "PSR_DataUser";
                        break;
                    default:
                        break;
                }
                retVal.Attributes.Append(at);

            } catch (Exception ex) {
                // CreateElement runs before the try, so only attribute failures get this message.
                throw new SprjFileException("Cannot create XML from substitution item.", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Every one of the four attributes must be present and hold a known token, or the call
        /// throws.
        /// </summary>
        internal static SprjSubstitutionElement FromXml(XmlNode SUBSTITUTION)
        {
            if (SUBSTITUTION == null) {
                return null;
            }

            SprjSubstitutionElement retVal = null;

            try {

                // If an attribute is missing the indexer yields null and reading InnerText throws,
                // which the catch below turns into SprjFileException.
                string pattern = SUBSTITUTION.Attributes["Pattern"].InnerText;
                string replacement = SUBSTITUTION.Attributes["Replacement"].InnerText;

                string ctx = SUBSTITUTION.Attributes["Context"].InnerText;
                string typ = SUBSTITUTION.Attributes["Type"].InnerText;

                SprjParserItemType t;
                // Type is checked before Context, so a node with both tokens unknown reports the
                // type error; that exception is wrapped again by the outer catch.
                switch (typ) {
                    case "PSR_DataSystem":
                        t = SprjParserItemType.System;
                        break;
                    case "PSR_DataUser":
                        t = SprjParserItemType.User;
                        break;
                    default:
                        throw new SprjFileException("Unknown Type encountered.");
                }

                SprjParserItemContext c;
                // Exact, case-sensitive match against the MAP tokens only; an exclusion token such
                // as "EXC_BOTH" throws.
                switch (ctx) {
                    case "MAP_BOTH":
                        c = SprjParserItemContext.Both;
                        break;
                    case "VFS_MAP":
                        c = SprjParserItemContext.VirtualFilesystem;
                        break;
                    case "VRG_MAP":
                        c = SprjParserItemContext.VirtualRegistry;
                        break;
                    default:
                        throw new SprjFileException("Unknown Context encountered.");
                }

                // For Context="VRG_MAP" and Type="PSR_DataUser" the new element has context
                // VirtualRegistry and type User, and ToXml writes it back with those same tokens.
                retVal = new SprjSubstitutionElement(pattern, replacement, c, t);

            } catch (Exception ex) {
                // The caller always gets this message, with the specific cause, whether a null
                // attribute or an unknown token, as inner exception.
                throw new SprjFileException("Could not parse SPRJ SUBSTITUTION element.", ex);
            }

            return retVal;
        }

        #endregion
    }
}
