/*
 * Names two package formats, MSIX (0) and APPX (1).
 */
namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public enum UwpPackageFormatEnum
    {
        MSIX,
        APPX
    }
}
