/*
 * XML-serializable table definition; CreateTableSQL builds a CREATE TABLE statement from its
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [Serializable]
    [XmlRoot("table")]
    public class TableInfo
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("column")]
        public List<ColumnInfo> Columns { get; set; }

        public string CreateTableSQL
        {
            get
            {
                // Both the column list and the key list follow Number order. For table T with key
                // column A "s72" (1) and column B "I2" (2), the result is "CREATE TABLE `T` (`A`
                // CHAR(72) NOT NULL, `B` INT PRIMARY KEY `A`)".
                IEnumerable<string> columns =
                    Columns.OrderBy(fld => fld.Number).Select(fld => "`" + fld.Name + "` " + fld.SqlType);
                IEnumerable<string> key =
                    Columns.Where(fld => fld.IsKey).OrderBy(fld => fld.Number).Select(fld => "`" + fld.Name + "`");
                return string.Format("CREATE TABLE `{0}` ({1} PRIMARY KEY {2})", Name, String.Join(", ", columns), string.Join(", ", key));
            }
        }
    }
}
