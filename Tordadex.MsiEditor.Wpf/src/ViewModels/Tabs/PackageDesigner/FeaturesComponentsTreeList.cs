/*
 * Models the package designer's feature/component tree. Each node wraps one MsiRow and holds an
 * observable list of child nodes, so a bound tree view sees additions and removals. Feature and
 * component nodes share one shape through the interface. Only component nodes can report whether
 * any child is live, which they do by testing each child's row state against Deleted.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs.PackageDesigner.FeaturesComponentsTab
{
    /// <summary>An item of the package designer's feature/component tree list.</summary>
    public interface IFeaturesComponentsTreeListItem
    {
        MsiRow Row { get; }

        ObservableCollection<IFeaturesComponentsTreeListItem> Children { get; }
    }

    public class FeatureTreeListItem : IFeaturesComponentsTreeListItem
    {
        public FeatureTreeListItem(MsiRow row)
        {
            Row = row;
        }

        public MsiRow Row { get; }

        /// <summary>
        /// Get-only and created once, so callers fill this same collection rather than replacing
        /// it, and any binding to it stays valid.
        /// </summary>
        public ObservableCollection<IFeaturesComponentsTreeListItem> Children { get; } = new ObservableCollection<IFeaturesComponentsTreeListItem>();
    }

    /// <summary>
    /// With two children whose rows are both Deleted, HasNotDeletedChildren is false even though
    /// Children.Count is 2; with no children it is also false.
    /// </summary>
    public class ComponentTreeListItem : IFeaturesComponentsTreeListItem
    {
        public ComponentTreeListItem(MsiRow row)
        {
            Row = row;
        }

        public MsiRow Row { get; }

        public ObservableCollection<IFeaturesComponentsTreeListItem> Children { get; } = new ObservableCollection<IFeaturesComponentsTreeListItem>();

        /// <summary>Whether a child of the component is not marked deleted.</summary>
        public bool HasNotDeletedChildren => Children.Any(c => c.Row.RowState != MsiRowState.Deleted);
    }
}
