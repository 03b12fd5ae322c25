/*
 * Files aliases File, so both equal 0 and Registry 1.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    public enum CreateMsiTabs
    {
        File,
        Files = File,
        Registry
    }
}
