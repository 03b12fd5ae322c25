using Microsoft.Practices.Prism.PubSubEvents;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Events
{
    /// <summary>The table shown in the tables editor changed (payload unused).</summary>
    public class CurrentTableChangeEvent : PubSubEvent<object>
    {
    }

    /// <summary>An attribute editor changed a flag value (payload unused).</summary>
    public class AttributeChangedEvent : PubSubEvent<object>
    {
    }
}

namespace Tordadex.MsiEditor.Wpf.Models.Events
{
    /// <summary>A cell editor committed a value (payload unused).</summary>
    public class CellValueChangedEvent : PubSubEvent<object>
    {
    }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.Events
{
    /// <summary>Editing in the formula bar ended: the grid moves focus back to the cell.</summary>
    public class EditingFormulaBarFinishedEvent : PubSubEvent<GoToItemEventArgs>
    {
    }

    /// <summary>Names a cell: table, row and column.</summary>
    public class GoToItemEventArgs
    {
        public GoToItemEventArgs(string tableName, MsiRow row, string columnName)
        {
            TableName = tableName;
            Row = row;
            ColumnName = columnName;
        }

        public string TableName { get; }

        public MsiRow Row { get; }

        public string ColumnName { get; }
    }
}
