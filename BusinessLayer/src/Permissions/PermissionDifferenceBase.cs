using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// The difference of one access rule between the two snapshots: added (no old rule), removed
    /// (no new rule) or changed. SDDL holds the rule as an ACE, e.g. "(A;;KA;;;BA)".
    /// </summary>
    public abstract class PermissionDifferenceBase
    {
        protected PermissionDifferenceBase()
        {
            IsIncluded = IncExcl.Include;
        }

        protected PermissionDifferenceBase(PermissionRuleBase oldperm, PermissionRuleBase newperm) : this()
        {
            var defperm = newperm ?? oldperm;
            if (defperm == null)
            {
                return;
            }
            SID = defperm.SID;
            Inherit = defperm.Inherit;
            Propagate = defperm.Propagate;
            State = oldperm == null ? State.Added : newperm == null ? State.Removed : State.Changed;
        }

        [XmlAttribute("incl")]
        public IncExcl IsIncluded { get; set; }

        [XmlAttribute("si")]
        public State State { get; set; }

        [XmlAttribute("inherit")]
        public InheritanceFlags Inherit { get; set; }

        [XmlAttribute("propagate")]
        public PropagationFlags Propagate { get; set; }

        [XmlAttribute("sid")]
        public string SID { get; set; }

        [XmlAttribute("sddl")]
        public string SDDL { get; set; }

        /// <summary>
        /// The account name of the SID, or the SID itself when it can't be translated.
        /// </summary>
        [XmlIgnore]
        public string Account
        {
            get
            {
                try
                {
                    return new SecurityIdentifier(SID).Translate(typeof(NTAccount)).Value;
                }
                catch (Exception)
                {
                    return SID;
                }
            }
        }

        [XmlIgnore]
        public bool IsWellKnown
        {
            get
            {
                try
                {
                    var sid = new SecurityIdentifier(SID);
                    return Enum.GetValues(typeof(WellKnownSidType)).Cast<WellKnownSidType>().Any(sid.IsWellKnown);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
