/*
 * Abstract base tying COM in-process server descriptions to the package-object base.
 */
using System.Xml.XPath;

namespace Lorvevo.LibV.IntegrationSubsystems {
    public abstract class ComInprocServerBase : AppVPackageObjectBase {
        protected ComInprocServerBase() {
        }
    }
}
