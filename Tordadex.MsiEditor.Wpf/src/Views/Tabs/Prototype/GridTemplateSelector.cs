using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
	/// <summary>
	/// Tab datagrid template styles selector.
	/// </summary>
	public class GridDataTemplateSelector : GridTemplateSelector<DataTemplate>
	{
	}

	/// <summary>
	/// Tab datagrid template styles selector.
	/// </summary>
	public class GridControlTemplateSelector : GridTemplateSelector<ControlTemplate>
	{
	}

	/// <summary>
	/// Tab datagrid template styles selector.
	/// </summary>
	public class GridTemplateSelector<TTemplate>
		where TTemplate : FrameworkTemplate
	{
		/// <summary>
		/// Gets or sets the intellisense template.
		/// </summary>
		public TTemplate IntelliSenseEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the attributes template.
		/// </summary>
		public TTemplate AttributesEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the flag template.
		/// </summary>
		public TTemplate FlagEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the lookup template.
		/// </summary>
		public TTemplate LookupEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the Special lookup template.
		/// </summary>
		public TTemplate SpecialLookupEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the guid template.
		/// </summary>
		public TTemplate GuidEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the short type template.
		/// </summary>
		public TTemplate ShortDataTemplate { get; set; }

		/// <summary>
		/// Gets or sets the int type template.
		/// </summary>
		public TTemplate IntegerDataTemplate { get; set; }

		/// <summary>
		/// Gets or sets the binary type template.
		/// </summary>
		public TTemplate BinaryDataTemplate { get; set; }

		/// <summary>
		/// Gets or sets the string template.
		/// </summary>
		public TTemplate StringEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the enum editor.
		/// </summary>
		public TTemplate EnumEditorTemplate { get; set; }

		/// <summary>
		/// Gets or sets the row state image.
		/// </summary>
		public TTemplate RowStateImageTemplate { get; set; }

		/// <summary>
		/// Gets the template.
		/// </summary>
		/// <param name="model">The model.</param>
		///
		/// <returns>The Resources.</returns>
		public TTemplate GetTemplate(ColumnViewModel model)
		{
			// Order matters because the first match wins. A foreign-key soft validation beats any
			// editor type, so such a Guid column gets the IntelliSense template.
			if (model.SoftValidationType == ValidationColumnType.ForeignKey ||
				model.SoftValidationType == ValidationColumnType.ForeignKeyWithZeroAsNull)
				return this.IntelliSenseEditorTemplate;
			// Editor type is checked before data type, so a Flag column holding an int gets
			// FlagEditorTemplate, not IntegerDataTemplate.
			if (model.ColumnEditorType == MsiXmlColumnType.Attributes)
				return this.AttributesEditorTemplate;
			if (model.ColumnEditorType == MsiXmlColumnType.Flag)
				return this.FlagEditorTemplate;
			if (model.ColumnEditorType == MsiXmlColumnType.Lookup)
				return this.LookupEditorTemplate;
			if (model.ColumnEditorType == MsiXmlColumnType.Enum)
				return this.EnumEditorTemplate;
			if (model.ColumnEditorType == MsiXmlColumnType.SpecialLookup)
				return this.SpecialLookupEditorTemplate;
			if (model.ColumnEditorType == MsiXmlColumnType.Guid)
				return this.GuidEditorTemplate;

			// A template property left unset makes its match return null instead of falling
			// through.
			if (model.ColumnDataType == typeof(Constants.RowStateTypeEnum))
				return this.RowStateImageTemplate;
			if (model.ColumnDataType == typeof(short))
				return this.ShortDataTemplate;
			if (model.ColumnDataType == typeof(int))
				return this.IntegerDataTemplate;
			if (model.ColumnDataType == typeof(MsiDataModel.MsiBinary))
				return this.BinaryDataTemplate;

			// Any other data type, including string, uses the string editor.
			return this.StringEditorTemplate;
		}
	}
}
