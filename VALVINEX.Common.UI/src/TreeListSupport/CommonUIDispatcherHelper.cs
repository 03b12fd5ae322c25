using System.Windows;
using System.Windows.Threading;

namespace VALVINEX.Common.UI.TreeListSupport
{
    /// <summary>
    /// The interface thread's dispatcher for the tree list's collections: the one the program sets at start
    /// (SetDispatcher), else the application's, else the calling thread's.
    /// </summary>
    public static class CommonUIDispatcherHelper
    {
        private static Dispatcher uiDispatcher;

        public static Dispatcher UIDispatcher =>
            uiDispatcher ?? Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        public static void SetDispatcher(Dispatcher dispatcher)
        {
            uiDispatcher = dispatcher;
        }
    }
}
