using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Models.TabsModels.CustomActionTab.CustomAction
{
    /// <summary>A row of a sequence table (Action, Condition, Sequence).</summary>
    public class SequenceItem
    {
        public SequenceItem(MsiRow row)
        {
            MsiRow = row;
        }

        public MsiRow MsiRow { get; }

        public string Action => MsiRow["Action"]?.ToString();

        public string Condition => MsiRow["Condition"]?.ToString();

        public string Sequence => MsiRow["Sequence"]?.ToString();
    }

    /// <summary>A condition offered by the condition editor's list.</summary>
    public class ConditionItem
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public override string ToString() => Name;
    }
}
