namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// A view model that does its work when its view is shown (the step views call Activate on Loaded).
    /// </summary>
    public interface IActivateable
    {
        void Activate();
    }

    /// <summary>
    /// A view model that asks its window to close (DialogWindowBase and WizardWindowCore listen).
    /// </summary>
    public interface IRequestCloseViewModel
    {
        event System.EventHandler RequestClose;
    }
}
