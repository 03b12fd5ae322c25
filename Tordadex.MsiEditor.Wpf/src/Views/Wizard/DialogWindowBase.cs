/*
 * Base window that closes itself when its DataContext becomes a view model implementing
 * IRequestCloseViewModel and that view model raises RequestClose; other DataContext values are
 * ignored.
 */
using System.Windows;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace Tordadex.MsiEditor.Wpf.Views.Wizard
{
    public class DialogWindowBase : Window
    {
        public DialogWindowBase()
        {
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is IRequestCloseViewModel)
                ((IRequestCloseViewModel)e.NewValue).RequestClose += (viewModel, args) => this.Close();
        }
    }
}
