/*
 * Lets callers obtain the shared configuration without depending on CommonConfigLoader directly.
 */
namespace VALVINEX.Common.Configuration
{
    public interface ICommonConfigLoader
    {
        ICommonConfiguration LoadCommonConfiguration();
    }
}
