/*
 * Describes a template read from XML by XmlSerializer: a root "msi" element holds a list of names
 * to avoid, a list of vendor regex patterns and a list of directory rows. Only deserialization
 * fills these lists, and the lookup methods read them without changing them. Contains and
 * ContainsSpec search the avoided names, and IsVendorProperty tests text against the patterns of
 * one regex type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Utils.MsiTemplate
{
    [XmlRoot("msi_dir")]
    public class MsiDirectory
    {
        [XmlAttribute("Directory_id")]
        public string DirectoryID { get; set; }

        [XmlAttribute("Directory_Parent")]
        public string DirectoryParent { get; set; }

        [XmlAttribute("DefaultDir")]
        public string DefaultDir { get; set; }
    }

    public class VendorProperty
    {
        [XmlAttribute("regex")]
        public string Regex { get; set; }

        [XmlAttribute("type")]
        public VendorRegexType Type { get; set; }
    }
    public class AvoidedProperty
    {
        public enum AvoidedPropertyType
        {
            /// <summary>
            /// Unknown is the first member, so an entry with no type attribute keeps it. Contains
            /// still matches such an entry, but ContainsSpec does not.
            /// </summary>
            [XmlEnum(Name ="none")]Unknown,
            [XmlEnum(Name = "dir")]Directory,
            [XmlEnum(Name = "prop")]Property
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// An attribute value other than "none", "dir" or "prop" makes deserialization fail.
        /// </summary>
        [XmlAttribute("type")]
        public AvoidedPropertyType Type { get; set; }
    }

    [XmlRoot("msi")]
    public class MsiTemplate
    {
        [XmlArray("properties"), XmlArrayItem("property")]
        public List<AvoidedProperty> AvoidedProperties { get; set; }

        [XmlArray("vendorexcludedproperties"), XmlArrayItem("property")]
        public List<VendorProperty> VendorProperties { get; set; }

        [XmlArray("directories"), XmlArrayItem("msi_dir")]
        public List<MsiDirectory> MsiDirectories { get; set; }

        /// <summary>
        /// Compares by name only, whatever the type. A null list throws.
        /// </summary>
        public bool Contains(string id, bool ignoreCase = false)
        {
            return AvoidedProperties.Any(property => string.Equals(property.Name, id, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        /// <summary>
        /// Patterns are compiled again on every call. An invalid pattern is logged and skipped, so
        /// it never counts as a match.
        /// </summary>
        public bool IsVendorProperty(string text, VendorRegexType type, RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant)
        {
            // Patterns are tried in list order, and the first match returns true. A null list
            // throws here, outside the try.
            foreach (var vendorProperty in VendorProperties.Where(x => x.Type == type))
            {
                try
                {
                    // A null pattern or null text throws inside the try, so it is logged like a
                    // bad pattern and the loop moves on.
                    var regex = new Regex(vendorProperty.Regex, options);
                    if (regex.IsMatch(text))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, "Error parsing property regexp.");
                    // Only the stack trace is logged, not the exception message.
                    Logger.Log(LogLevel.Error, ex.StackTrace);
                }
            }

            // Reached when the list is empty, when no pattern has the given type, or when none
            // matched.
            return false;
        }

        /// <summary>
        /// Like Contains, but only entries of type "prop" count.
        /// </summary>
        public bool ContainsSpec(string id, bool ignoreCase= false)
        {
            return AvoidedProperties.Any(property => property.Type==AvoidedProperty.AvoidedPropertyType.Property && string.Equals(property.Name, id, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }
    }
}
