using VALVINEX.Common.UI.TreeListSupport;

namespace VALVINEX.Common.UI.Views
{
    public interface IRootTreeItemVisitor
    {
        void Visit(ITreeModel item);
    }
}
