using BusinessLayer.Configurations;
using System.Collections.Generic;

using BusinessLayer.Utils.MachineConfiguration;

using VALVINEX.Common.Logging;

using ZetaLongPaths;

namespace BusinessLayer.MsmPool
{
    /// <summary>
    /// The manager is responsible for creating and managing the lifetime of
    /// the MSM Pool.
    /// </summary>
    public static class MsmPoolManager
    {
        #region Public

        public static MsmPool GetMsmPool(string msmPoolPath, string msmPoolCache, List<MachineDirectory> machineSpecificDirectories)
        {
            // The pool is loaded before it is returned, so callers never get an unloaded instance.
            var msmPool = new MsmPool(msmPoolPath, msmPoolCache, machineSpecificDirectories);

            // Load the data
            msmPool.Load();

            return msmPool;
        }

        /// <summary>
        /// Overload for callers without a cache location; it passes an empty string as the cache
        /// path.
        /// </summary>
        public static MsmPool GetMsmPool(string msmPoolPath, List<MachineDirectory> machineSpecificDirectories)
        {
            return GetMsmPool(msmPoolPath, string.Empty, machineSpecificDirectories);
        }

        #endregion
    }
}
