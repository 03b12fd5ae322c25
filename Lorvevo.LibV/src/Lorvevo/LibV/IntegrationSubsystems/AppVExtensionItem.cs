/*
 * Holds a source configuration string for an item tied to a package; any caller may read it, but
 * only code in the same assembly can set it.
 */
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Properties;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class AppVExtensionItem : AppVPackageObjectBase
    {
        #region Properties
        private string _srcConfig;
        public string SourceConfiguration
        {
            get
            {
                return _srcConfig;
            }
            internal set
            {
                _srcConfig = value;
            }
        }
        #endregion Public Properties
    }
}
