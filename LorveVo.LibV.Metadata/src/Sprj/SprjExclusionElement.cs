/*
 * Holds one exclusion entry of an SPRJ file and converts it to and from an EXCLUSION XML element.
 * ToXml writes the pattern plus fixed text tokens for context and type, and FromXml reads those
 * three attributes back, maps the tokens to enum values and builds a new instance. Errors while
 * building or reading the attributes are rethrown as SprjFileException with the original exception
 * kept as the inner one, and FromXml returns null for a null node.
 */
namespace LorveVo.LibV.Metadata.Sprj
{
    using System;
    using System.Xml;
    using LorveVo.LibV.Metadata.Exceptions;
    using LorveVo.LibV.Metadata.Structures;

    /// <summary>
    /// Contains information about an exclusion entry.
    /// </summary>
    public class SprjExclusionElement : SprjParserItemElement
    {
        /// <summary>
        /// Gets or sets the context of the element.
        /// </summary>
        public override SprjParserItemContext Context
        {
            get {
                return base.Context;
            }
            set {
                base.Context = value;
            }
        }

        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SprjExclusionElement"/> class.
        /// </summary>
        /// <param name="pattern">The naming pattern to filter or replace.</param>
        /// <param name="context">The context of the pattern.</param>
        /// <param name="type">The type of the pattern (system or user data).</param>
        public SprjExclusionElement(string pattern, SprjParserItemContext context, SprjParserItemType type)
            : base(pattern, context, type)
        {
        }

        #endregion

        /// <summary>
        /// Creates a string representation of the SprjParserItemElement.
        /// </summary>
        /// <returns>A string representation of the item.</returns>
        public override string ToString()
        {
            // Enum values are concatenated by name, so pattern "*.log" with VirtualFilesystem and
            // User gives "*.log (context: VirtualFilesystem, type: User)".
            return String.Concat(this.Pattern, " (context: ", this.Context, ", type: ", this.Type, ")");
        }

        #region Interface

        /// <summary>
        /// The element is created by doc but not inserted into it, so the caller must append it;
        /// attributes are written in the order Pattern, Context, Type.
        /// </summary>
        internal System.Xml.XmlElement ToXml(XmlDocument doc)
        {
            XmlElement retVal;

            // return structure:
            // <EXCLUSION Pattern="(pattern)" Context="(context)" Type="(PSR_DataSystem|PSR_DataUser)" />
            retVal = doc.CreateElement("EXCLUSION");

            try {

                XmlAttribute at = doc.CreateAttribute("Pattern");
                at.InnerText = this.Pattern;
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("Context");
                // Exclusions use the EXC tokens, which differ from the MAP tokens of
                // substitutions; any other context value leaves this attribute with empty text.
                switch (this.Context) {
                    case SprjParserItemContext.VirtualFilesystem:
                        at.InnerText = "VFS_EXC";
                        break;
                    case SprjParserItemContext.VirtualRegistry:
                        at.InnerText = "VRG_EXC";
                        break;
                    case SprjParserItemContext.Both:
                        at.InnerText = "EXC_BOTH";
                        break;
                    default:
                        break;
                }
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("Type");
                // These type tokens are the same ones substitutions write, and any other type
                // value leaves the attribute empty.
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
                // Only failures inside the try are wrapped here; an exception from CreateElement
                // above reaches the caller unwrapped.
                throw new SprjFileException("Cannot create XML from exclusion item.", ex);
            }

            return retVal;
        }

        /// <summary>
        /// All three attributes are required; there are no defaults, so a missing one makes the
        /// whole parse fail.
        /// </summary>
        internal static SprjExclusionElement FromXml(XmlNode EXCLUSION)
        {
            if (EXCLUSION == null) {
                return null;
            }

            SprjExclusionElement retVal = null;

            try {

                // A missing attribute makes the indexer return null, and the InnerText access then
                // throws, which the catch below wraps.
                string pattern = EXCLUSION.Attributes["Pattern"].InnerText;

                string ctx = EXCLUSION.Attributes["Context"].InnerText;
                string typ = EXCLUSION.Attributes["Type"].InnerText;

                SprjParserItemType t;
                // Tokens must match exactly, including case; the SprjFileException thrown for an
                // unknown one is caught by the outer catch and wrapped again, so callers see the
                // parse message with this one as inner exception.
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
                // Only EXC tokens are accepted, so an element carrying a substitution token such
                // as "VFS_MAP" is rejected here.
                switch (ctx) {
                    case "EXC_BOTH":
                        c = SprjParserItemContext.Both;
                        break;
                    case "VFS_EXC":
                        c = SprjParserItemContext.VirtualFilesystem;
                        break;
                    case "VRG_EXC":
                        c = SprjParserItemContext.VirtualRegistry;
                        break;
                    default:
                        throw new SprjFileException("Unknown Context encountered.");
                }

                // For Pattern="*.tmp", Context="EXC_BOTH", Type="PSR_DataSystem" this yields an
                // element with context Both and type System, which ToXml writes back with the same
                // tokens.
                retVal = new SprjExclusionElement(pattern, c, t);

            } catch (Exception ex) {
                throw new SprjFileException("Could not parse SPRJ EXCLUSION element.", ex);
            }

            return retVal;
        }

        #endregion
    }
}
