namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    /// <summary>
    /// Generator launch targets. Each value is used directly as a code section id, so values must
    /// stay stable.
    /// </summary>
    public enum GeneratorLaunchTargets
    {
        ImportFiles = 0x00,
        BuildAppX = 1,
        BuildAppv = 2,
        BuildThinApp = 3,
        BuildMsiMst = 4,
        LaunchTailoring = 5,
        OpenPackageFromSelectMode = 6,
        OpenRecentProject = 7,
        CreateSnapshot = 8,
        CreateProjectWithWizard = 9,
        SetDate = 10,
        // The names SelectModeWrapper gives three of the jobs above: the same section ids.
        ShveyaWrapper = LaunchTailoring,
        OpenPackage = OpenPackageFromSelectMode,
        CaptureInstallationStepByStep = CreateProjectWithWizard,
    }
}
