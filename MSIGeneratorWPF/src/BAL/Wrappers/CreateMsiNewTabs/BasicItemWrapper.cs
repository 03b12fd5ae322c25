namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// Base of the view models of one row of a project list (e.g. an environment variable).
    /// </summary>
    public class BasicItemWrapper : BasicWrapper
    {
    }
}
