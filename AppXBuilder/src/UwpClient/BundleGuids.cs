/*
 * Holds two GUIDs both as constant strings and as Guid values parsed once at type initialization,
 * so either form can be used.
 */
using System;

namespace AppXBuilder.UwpClient
{
    internal class BundleGuids
    {
        internal const string AppxBundleFactoryGuidString = "378E0446-5384-43B7-8877-E7DBDD883446";
        internal static readonly Guid AppxBundleFactoryGuid = new Guid(AppxBundleFactoryGuidString);

        internal const string IAppxBundleFactoryGuidString = "bba65864-965f-4a5f-855f-f074bdbf3a7b";
        internal static readonly Guid IAppxBundleFactoryGuid = new Guid(IAppxBundleFactoryGuidString);
    }
}
