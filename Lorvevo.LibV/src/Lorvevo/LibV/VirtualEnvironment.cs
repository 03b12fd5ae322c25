using System;

namespace Lorvevo.LibV
{
    /// <summary>
    /// Virtual environment of a package, holding its virtual filesystem and virtual registry.
    /// </summary>
    /// <seealso cref="VirtualFilesystem"/>
    /// <seealso cref="VirtualRegistry"/>
    public class VirtualEnvironment : AppVPackageObjectBase, IDisposable
    {
        // Initialize the internal instance variable.
        private bool disposed = false;
        private VirtualFilesystem filesystem = null;
        private VirtualRegistry registry = null;

        /// <summary>
        /// Instantiate an virtual environment with the required parameter
        /// </summary>
        /// <param name="appvpackage">AppVPackage</param>
        internal VirtualEnvironment(AppVPackage appvpackage)
        {
            // Only the filesystem is built from the package; the registry starts without it.
            Filesystem = new VirtualFilesystem(appvpackage);
            Registry = new VirtualRegistry();
        }

        /// <summary>Gets or sets the virtual filesystem of the component</summary>
        /// <value>The virtual filesystem of the component</value>
        public VirtualFilesystem Filesystem
        {
            get { return filesystem; }
            internal set { filesystem = value; }
        }

        /// <summary>Gets or sets the virtual registry of the component</summary>
        /// <value>The virtual registry of the component</value>
        public VirtualRegistry Registry
        {
            get { return registry; }
            internal set { registry = value; }
        }

        /// <summary>
        /// Dispose method suppressing the object finalizer.
        /// </summary>
        public void Dispose()
        {
            // True marks a call from user code rather than from the finalizer.
            Dispose(true);
            // Once disposal has run, this keeps the finalizer from running later and calling
            // Dispose(false) a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method performing actual clean-up of the object.
        /// </summary>
        /// <param name="disposing">Indicates if Dispose called this.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls harmless, since only the first one changes state.
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        /// <summary>
        /// Object finalizer.
        /// </summary>
        ~VirtualEnvironment()
        {
            // This runs only when Dispose was never called, so disposing is false here.
            Dispose(false);
        }
    }
}
