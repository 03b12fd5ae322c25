/*
 * Has explicit values None 0, Descending 1, Ascending 2, so the default is None.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    public enum SortDirectionType
    {
        None = 0,

        Descending = 1,

        Ascending = 2
    }
}
