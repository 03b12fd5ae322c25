/*
 * Declares one callback that receives a progress value as a double.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    public interface IProgressContext
    {
        void UpdateProgress(double progress);
    }
}
