/*
 * Overrides INI building so that, after the shared content, the package records capture version
 * 5.1; any failure is rethrown as a common ThinApp exception.
 */
using VALVINEX.Common.ThinAppBuilder.Common;
using VALVINEX.Common.ThinAppBuilder.Exceptions;

namespace VALVINEX.Common.ThinAppBuilder.BuilderByVersion
{
    public class ThinAppBuilder51 : CommonThinAppBuilder
    {
        public override void BuildIniFile()
        {
            try
            {
                base.BuildIniFile();
                package.Write("BuildOptions", "CapturedUsingVersion", "5.1");
            }
            catch (System.Exception e)
            {
                // The original exception is kept as the inner exception.
                throw new CommonThinAppExeption("BuildThinAppUnexpError", e);
            }

        }
    }
}
