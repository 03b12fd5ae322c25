using Tordadex.MsiEditor.Wpf.ViewModels.Core;

// The steps of the editor's wizards (custom action, drivers, file import). The wizards themselves
// start only through the integrity gate (EditorLaunchTargets), whose stored code is absent here.
namespace Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions
{
    public class TypeStep : WizardStepViewModelBase { }
    public class SequenceStep : WizardStepViewModelBase { }
    public class ResourcesErrorStep : WizardStepViewModelBase { }
    public class ResourcesFolderStep : WizardStepViewModelBase { }
    public class ResourcesJSStep : WizardStepViewModelBase { }
    public class ResourcesVBStep : WizardStepViewModelBase { }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.Wizard.Drivers
{
    public class SourcesStep : WizardStepViewModelBase { }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.Wizard.ImportFiles
{
    public class DestinationStep : WizardStepViewModelBase { }
}
