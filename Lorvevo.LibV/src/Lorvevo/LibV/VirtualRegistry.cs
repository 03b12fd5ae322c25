/*
 * Builds an empty virtual registry tree for a package: a REGISTRY root holding MACHINE and USER,
 * with USER holding a key for the current user SID and one for its _CLASSES. Every name is a
 * read-only string given as encoded text under the VirtualRegistry parse context.
 */
using Lorvevo.LibV.Data;
using Helpers;



namespace Lorvevo.LibV
{
    public class VirtualRegistry : AppVPackageObjectBase
    {
        private VirtualizedRegistryKey registryRoot;
        public VirtualizedRegistryKey RegistryRoot
        {
            get { return this.registryRoot; }
            internal set { this.registryRoot = value; }
        }
 
        internal static VirtualRegistry Create(AppVPackage package)
        {
            VirtualizedRegistryKey machRoot = new VirtualizedRegistryKey(package);
            VirtualizedRegistryKey userRoot = new VirtualizedRegistryKey(package);
            VirtualizedRegistryKey userSidRoot = new VirtualizedRegistryKey(package);
            VirtualizedRegistryKey userSidClassesRoot = new VirtualizedRegistryKey(package);

            machRoot.Name = new ReadOnlyParseableString("MACHINE", true, package, ParseContext.VirtualRegistry);
            userRoot.Name = new ReadOnlyParseableString("USER", true, package, ParseContext.VirtualRegistry);
            // The bracketed token is stored encoded, so the parser can resolve it when Unencoded
            // is read.
            userSidRoot.Name = new ReadOnlyParseableString("[{AppVCurrentUserSID}]", true, package, ParseContext.VirtualRegistry);
            userSidClassesRoot.Name = new ReadOnlyParseableString("[{AppVCurrentUserSID}]_CLASSES", true, package, ParseContext.VirtualRegistry);

            VirtualRegistry vReg = new VirtualRegistry();
            vReg.RegistryRoot = new VirtualizedRegistryKey("REGISTRY", package);
            vReg.RegistryRoot.Name = new ReadOnlyParseableString("REGISTRY", true, package, ParseContext.VirtualRegistry);
            vReg.RegistryRoot.Add(machRoot);
            vReg.RegistryRoot.Add(userRoot);
            userRoot.Add(userSidRoot);
            userRoot.Add(userSidClassesRoot);
            // The license check runs after the tree is built; an invalid license throws the
            // package's stored exception and no registry is returned.
            if (!LicenseHolder.Instance.IsValid())
                throw package.licenseException;
            return vReg;
        }
    }
}
