/*
 * Editor actions that can trigger a stored code section, numbered 0 through 19 with no gaps or
 * repeats.
 */
namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    /// <summary>
    /// The launcher casts each value to int and passes it on as the section id, so changing a
    /// number changes which stored section runs.
    /// </summary>
    public enum EditorLaunchTargets
    {
        RegistryTab = 0x00,
        EditCustomAction = 1,
        AddFileFromImportMenu = 2,
        ImportRegFileFromImportMenu = 3,
        StartPackageAssistantFromMenu = 4,
        PublishToSccmFromMenu = 5,
        CreatePatchWizardFromMenu = 6,
        GeneratePackageDocumentFromMenu = 7,
        OpenActiveScriptingWindowFromMenu = 8,
        ImportMergeModuleFromMenu = 9,
        ImportFiles_FeatureComponentTab = 10,
        ImportRegFiles_FeatureComponentTab = 11,
        CreateRow_FilTab = 12,
        ProceedImportRegFile_RegistryTab = 13,
        AddShortcut_ShortcutTab = 14,
        AddUrlShortcut_ShortcutTab = 15,
        ImportShortcut_ShortcutTab = 16,
        SaveFiles_ImportFilesWizardContext = 17,
        SaveMergeModules_ImportMergeModuleContext = 18,
        ContinueStartup = 19,
    }
}
