/*
 * Runs a column manager's best-fit on a DevExpress grid, either immediately or deferred through
 * the grid's dispatcher until layout has settled.
 */
using System;

namespace Tordadex.MsiEditor.Wpf.Controls.TabsGrid
{
    using DevExpress.Xpf.Grid;
    using Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype;
    using System.Windows;
    using System.Windows.Threading;

    internal static class GridControlExtension
    {
        public static void ProceedColumnsFit<TColumnModel>(this GridControl gridControl, GridColumnsManagerBase<TColumnModel> tablesEditorGridColumnHelper) where TColumnModel : class
        {
            // Column widths can only be measured after arrange, so an unarranged grid queues the
            // fit at ContextIdle priority, which runs after pending layout work.
            if (gridControl.IsArrangeValid)
            {
                // The grid's View must be a TableView, or this cast throws.
                tablesEditorGridColumnHelper.BestFitColumns(gridControl.Columns, (TableView)gridControl.View);
            }
            else
            {
                gridControl.Dispatcher.BeginInvoke(
                    DispatcherPriority.ContextIdle,
                    new Action(() => tablesEditorGridColumnHelper.BestFitColumns(gridControl.Columns, (TableView)gridControl.View)));
            }
        }
    }

}
