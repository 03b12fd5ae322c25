using System;
using System.Windows.Threading;
using VALVINEX.Common.UI.TreeListSupport;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>Runs work on the UI thread (the dispatcher the main window registered).</summary>
    public interface IDispatcherHelper
    {
        Dispatcher UIDispatcher { get; }

        void CheckBeginInvokeOnUI(Action action, bool waitForCompletion = false);
    }

    public class DispatcherHelper : IDispatcherHelper
    {
        public Dispatcher UIDispatcher => CommonUIDispatcherHelper.UIDispatcher;

        /// <summary>Runs the action now on the UI thread, else hands it to the UI thread (and waits, if asked).</summary>
        public void CheckBeginInvokeOnUI(Action action, bool waitForCompletion = false)
        {
            if (UIDispatcher.CheckAccess())
                action();
            else if (waitForCompletion)
                UIDispatcher.Invoke(action);
            else
                UIDispatcher.BeginInvoke(action);
        }
    }
}
