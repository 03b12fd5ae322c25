using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core.Property.ParseStrategies
{
    /// <summary>
    /// Takes the properties of the diff model that apply to the package being built, with their
    /// new values.
    /// </summary>
    internal class MsiGeneratorPropertyParseStrategy : PropertyBase, IPropertyParseStrategy
    {
        public override void Parse(XDocument document)
        {
            var model = GeneralConfiguration.DiffFileModel;
            if (model == null || model.AppSettings == null || model.AppSettings.Properties == null || !DB.IsOptionApplied(TransformUpdate.Properties))
                return;
            foreach (var found in model.AppSettings.Properties.Where(found => found.IsApplyedToCurrentPackage()))
            {
                AddRecord(new Identifier(found.Name, false), found.NewValue);
            }
        }
    }
}
