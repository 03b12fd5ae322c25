namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Abstract base class for all COM integration subsystem appv extension objects
    /// </summary>
    public abstract class ComExtensionObjectBase : AppVExtensionItem
    {
        /// <summary>
        /// Constructs a new ComExtensionObjectBase object.
        /// </summary>
        protected ComExtensionObjectBase()
        {
        }
    }
}
