using System.Collections.Generic;
using System.Xml.Linq;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core.Property
{
    /// <summary>
    /// Property table: rows read from the package stay as they are until a value is set again.
    /// </summary>
    internal abstract class PropertyBase : IdentifierTable<PropertyRecord>, IParseStrategy, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "Property"; }
        }

        public abstract void Parse(XDocument document);

        /// <summary>
        /// Sets the property; an existing row takes the new value and a row read from the package
        /// is then marked as changed.
        /// </summary>
        public Identifier AddRecord(Identifier property, string value)
        {
            if (TryGetValue(property, out PropertyRecord record))
            {
                record.Value = value;
                record.MarkRecordAsChanged();
            }
            else
            {
                this[property] = new PropertyRecord(property, value);
            }
            return property;
        }

        public Identifier GetUniqueIdentifier(string name)
        {
            return NewUniqueKey(name);
        }

        public void FillProperties(Dictionary<string, string> properties)
        {
            foreach (var property in properties)
            {
                AddRecord(new Identifier(property.Key, false), property.Value);
            }
        }

        public void Parse(MsiParsed msi)
        {
            var propertyTable = msi.Msi.GetTable("property");
            if (propertyTable == null)
                return;
            foreach (var row in propertyTable.Rows)
            {
                var property = new Identifier(row[0] as string, false);
                this[property] = new PropertyRecord(property, row[1] as string) { PersistAction = RecordAction.Transform };
            }
        }
    }
}
