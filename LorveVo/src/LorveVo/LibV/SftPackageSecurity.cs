using LorveVo.LibV.Structures;

namespace LorveVo.LibV
{
    /// <summary>
    /// Information and controls on an SFT systems packages security
    /// model and policies.
    /// </summary>
    public class SftPackageSecurity
    {
        private bool m_IsAclsPresent;
        private bool m_IsAclsEnforced;

        /// <summary>
        /// Test for the presence of access control lists in the systems
        /// package being interacted with.
        /// </summary>
        public bool IsAclsPresent
        {
            get { return m_IsAclsPresent; }
            internal set { m_IsAclsPresent = value; }
        }


        /// <summary>
        /// Determines whether or not this client is subject to the 
        /// access controls imposed by the systems package in which it is running.
        /// </summary>
        public bool IsAclsEnforced
        {
            get { return m_IsAclsEnforced; }
            // Unlike IsAclsPresent, this setter is public, so callers can switch enforcement for
            // this client at run time.
            set { m_IsAclsEnforced = value; }
        }

    } // public class SftPackageSecurity
}
