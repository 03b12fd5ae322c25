/*
 * XML-serializable description of one table column: its name, ordinal number, IDT-style type code,
 * key flag and optional validation data. SqlType turns the type code into the column definition
 * that TableInfo places in its CREATE TABLE text.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [Serializable]
    [XmlRoot("column")]
    public class ColumnInfo
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("number")]
        public int Number { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlIgnore]
        public string SqlType
        {
            get
            {
                if (Type == null) 
                {
                    return null;
                }

                // Type must be one letter from s, l, i or v, in either case, followed by digits,
                // such as "s72"; any other form throws FormatException.
                Match match = rxIdtType.Match(Type);
                if (!match.Success) 
                {
                    throw new FormatException("Wrong MSI column type format.");
                }

                
                char type = match.Groups[1].Value[0];
                // A lowercase letter marks the column NOT NULL: "s72" gives "CHAR(72) NOT NULL",
                // while "S72" gives "CHAR(72)".
                string notNull = Char.IsLower(type) ? " NOT NULL" : String.Empty;

                short width;
                // Digit strings beyond the range of short, such as 40000, fail to parse and throw.
                if (!short.TryParse(match.Groups[2].Value, out width))
                {
                    throw new FormatException("Wrong MSI column type format.");
                }


                switch (Char.ToLowerInvariant(type))
                {
                    case 's':
                        // Width 0 means an unbounded string, so "S0" becomes "LONGCHAR".
                        return (width == 0 ? "LONGCHAR" : "CHAR(" + width.ToString(CultureInfo.InvariantCulture) + ")") + notNull;

                    case 'l':
                        return (width == 0 ? "LONGCHAR" : "CHAR(" + width.ToString(CultureInfo.InvariantCulture) + ")") + notNull + " LOCALIZABLE";

                    case 'i':
                        // Integer columns accept only widths 2 and 4: "i2" gives "INT NOT NULL",
                        // "I4" gives "LONG", and "i3" throws.
                        if (width == 2)
                        {
                            return "INT" + notNull;
                        }

                        if (width == 4)
                        {
                            return "LONG" + notNull;
                        }

                        throw new FormatException("Wrong MSI column type format.");

                    case 'v':
                        // Binary columns must be declared with width 0, as in "v0", which gives
                        // "OBJECT NOT NULL".
                        if (width != 0) 
                        {
                            throw new FormatException("Wrong MSI column type format.");
                        }
                        return "OBJECT" + notNull;

                    default:
                        throw new FormatException("Wrong MSI column type format.");
                }
            }
        }

        [XmlAttribute("key")]
        public bool IsKey { get; set; }

        [XmlElement("validation")]
        public ValidationInfo Validation { get; set; }

        private static Regex rxIdtType = new Regex(@"^([slivSLIV])(\d+)$",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
