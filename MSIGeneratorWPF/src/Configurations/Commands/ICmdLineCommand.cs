/*
 * Defines one parameterless, void Execute method that each command implements.
 */
namespace MSIGeneratorWPF.Configurations.Commands
{
    public interface ICmdLineCommand
    {
        void Execute();
    }
}
