using MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// Lets the user pick an application (.exe) of the project for the App-V file type associations.
    /// </summary>
    public class SelectFileForAppvWrapper : SelectFileForAppxWrapper
    {
    }
}
