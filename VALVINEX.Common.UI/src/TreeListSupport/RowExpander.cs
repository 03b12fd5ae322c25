/*
 * Row expander control whose static constructor makes WPF look up its default theme style by the
 * RowExpander type.
 */
using System.Windows;
using System.Windows.Controls;

namespace VALVINEX.Common.UI.TreeListSupport
{
    public class RowExpander : Control
    {
        static RowExpander()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RowExpander), new FrameworkPropertyMetadata(typeof(RowExpander)));
        }
    }
}
