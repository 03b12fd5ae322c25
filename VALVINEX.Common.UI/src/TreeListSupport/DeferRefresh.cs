using System;

namespace VALVINEX.Common.UI.TreeListSupport
{
    /// <summary>
    /// Ends the view's deferred refresh, then tells the owner that this defer has ended.
    /// </summary>
    internal sealed class DeferRefresh : IDisposable
    {
        private IDisposable viewDefer;
        private Action onEnd;

        public DeferRefresh(IDisposable viewDefer, Action onEnd)
        {
            this.viewDefer = viewDefer;
            this.onEnd = onEnd;
        }

        public void Dispose()
        {
            viewDefer?.Dispose();
            viewDefer = null;
            onEnd?.Invoke();
            onEnd = null;
        }
    }
}
