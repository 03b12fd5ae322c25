using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Base for subsystems that hold a list of extensions of type TE. Add and Remove are left to
    /// subclasses, which store a clone tied to their own configuration.
    /// </summary>
    public abstract class PackageExtensionSubsystemsBase<TE> : PackageIntegrationSubsystemsBase
    {

        /// <summary>
        /// Gets or sets a value indicating whether [use internal subsystem extensions on encoding].
        /// </summary>
        /// <value><c>true</c> if [use internal subsystem extensions on encoding]; otherwise, <c>false</c>.</value>
        public bool UseInternalSubsystemExtensionsOnEncoding
        {
            get { return _useSubsystemExtensionsOnEncoding; }
            set { _useSubsystemExtensionsOnEncoding = value; }
        }

        #region Private Fields

        private bool _useSubsystemExtensionsOnEncoding;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageExtensionSubsystemsBase&lt;TE&gt;"/> class.
        /// </summary>
        /// <param name="container">Subsystem's parent object.</param>
        /// <param name="configurationName">The name of the configuration.</param>
        protected PackageExtensionSubsystemsBase(AppVPackage container, string configurationName)
            : base(container, configurationName)
        {
            // Extensions from the internal subsystem are used on encoding by default.
            this.UseInternalSubsystemExtensionsOnEncoding = true;
            this.SetPackage(container);
        }

        /// <summary>
        /// Adds the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns>The extension that was added, or the existing matching extension if one already exists.</returns>
        /// <exception cref="AppExtensionException">if an extension with the same name already exists within the subsystem.</exception>
        public abstract TE Add(TE extension);

        /// <summary>
        /// Removes the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        public abstract void Remove(TE extension);
    }
}
