/*
 * Stores a four-part client version number as major, minor, patch and build values. The values are
 * readonly and set once by the internal constructor, so only this assembly creates instances.
 * Version and ToString return the dotted form.
 */
using System;

using LorveVo.LibV.Exceptions;

namespace LorveVo.LibV.Structures
{
    public class ClientVersion
    {
        internal readonly UInt16 major;
        internal readonly UInt16 minor;
        internal readonly UInt16 patch;
        internal readonly UInt16 build;

        public UInt16 Major
        {
            get { return major; }
        }

        public UInt16 Minor
        {
            get { return minor; }
        }

        public UInt16 Patch
        {
            get { return patch; }
        }

        public UInt16 Build
        {
            get { return build; }
        }


        public string Version
        {
            get {
                String strVersion = major.ToString() +
                    "." + minor.ToString() +
                    "." + patch.ToString() +
                    "." + build.ToString();
                return strVersion;
            }
        }

        public override string ToString ()
        {
 	        return Version;
        }

        /// <summary>
        /// version0 through version3 fill major, minor, patch and build in that order.
        /// </summary>
        internal ClientVersion (UInt16 version0, UInt16 version1, UInt16 version2, UInt16 version3)
        {
            major = version0;
            minor = version1;
            patch = version2;
            build = version3;
        }

    } // public class ClientVersion
}
