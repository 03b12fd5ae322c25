/*
 * Picks one of four templates for a wizard step item from its Done, Failed and Current flags.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace Tordadex.MsiEditor.Wpf.Views.Wizard.ImportFiles
{
    public class StepStatusTemplateSelector: DataTemplateSelector
    {
        public DataTemplate StepCompleteDataTemplate { get; set; }
        public DataTemplate StepCurrentDataTemplate { get; set; }
        public DataTemplate StepDefaultDataTemplate { get; set; }
        public DataTemplate StepFailedDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The cast throws for any other item type, and a null item passes it but fails on the
            // next line.
            WizardStepViemModelInfo info = (WizardStepViemModelInfo)item;
            // Done takes precedence over Current: a done step shows failed or complete, and Failed
            // is ignored until Done is set.
            if (info.Done)
                return info.Failed ? this.StepFailedDataTemplate : this.StepCompleteDataTemplate;

            return info.Current ? this.StepCurrentDataTemplate : this.StepDefaultDataTemplate;
        }
    }
}
