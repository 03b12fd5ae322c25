// Stand-in for DevExpress.Data.v14.2 (DevExpress, not served): the two enums the MSI editor names.
namespace DevExpress.Utils
{
    /// <summary>A three-state boolean (GridColumn.AllowBestFit).</summary>
    public enum DefaultBoolean
    {
        True,
        False,
        Default
    }
}

namespace DevExpress.XtraEditors.DXErrorProvider
{
    /// <summary>How an editor shows a validation error.</summary>
    public enum ErrorType
    {
        None,
        Critical
    }
}
