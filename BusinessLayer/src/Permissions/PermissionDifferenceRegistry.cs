using BusinessLayer.Permissions;
using BusinessLayer.Permissions.Interfaces;
using System.Security.AccessControl;
using System;
using System.Security.Principal;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// Calculates the difference between 2 permission rule registries.
    /// </summary>
    public class PermissionDifferenceRegistry : PermissionDifferenceBase, IPermissionDifferenceRule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PermissionDifferenceRegistry"/> class.
        /// </summary>
        public PermissionDifferenceRegistry()
        { }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="PermissionDifferenceRegistry"/> class.
        /// </summary>
        /// <param name="oldperm">The old permission rule.</param>
        /// <param name="newperm">The new permission rule.</param>
        /// <exception cref="ArgumentException">Can not calculate difference between 2 permission rules that are nulls</exception>
        public PermissionDifferenceRegistry(PermissionRuleRegistry oldperm, PermissionRuleRegistry newperm)
            : base(oldperm, newperm)
        {
            if (oldperm == null && newperm == null)
            {
                throw new ArgumentException("Can not calculate difference between 2 permission rules that are nulls");
            }

            // New rule wins when both exist; the check above guarantees one is non-null here.
            var defperm = newperm ?? oldperm;
            this.Rights = defperm.Rights;

            // Old rights are kept only when both rules exist, so OldRights stays null for an added
            // or removed rule.
            if(newperm != null && oldperm != null)
            {
                this.OldRights = new Right<RegistryRights>(oldperm.Rights);
            }

            var security = new RegistrySecurity();
            var accessRule = new RegistryAccessRule(new SecurityIdentifier(defperm.SID), defperm.Rights, defperm.Inherit, defperm.Propagate, AccessControlType.Allow);
            security.AddAccessRule(accessRule);
            // The Access-only SDDL always starts with "D:"; dropping the first two characters
            // leaves only the ACE list, e.g. "(A;;KA;;;BA)".
            this.SDDL = security.GetSecurityDescriptorSddlForm(AccessControlSections.Access).Remove(0, 2);
        }

        /// <summary>
        /// Gets or sets the rights.
        /// </summary>
        /// <value>
        /// The rights.
        /// </value>
        [XmlAttribute("rights")]
        public RegistryRights Rights { get; set; }

        /// <summary>
        /// Gets or sets the old rights.
        /// </summary>
        /// <value>
        /// The old rights.
        /// </value>
        [XmlElement("oldrights")]
        public Right<RegistryRights> OldRights { get; set; }

        /// <summary>
        /// The empty setter lets XmlSerializer include this read-only value; anything written on
        /// load is discarded, as the value always comes from Rights.
        /// </summary>
        [XmlAttribute("am")]
        public UInt32 Am { get { return (UInt32)this.Rights; } set { } }

        /// <summary>
        /// With old rights present this is the XOR of new and old masks, so each set bit is a right
        /// that was added or removed; without them it is the full current mask.
        /// </summary>
        [XmlAttribute("xam")]
        public UInt32 Xam { get { return this.OldRights != null ? (UInt32)this.Rights ^ (UInt32)this.OldRights.Rights : (UInt32)this.Rights; } set { } }

        /// <summary>
        /// String representation on Rights property
        /// </summary>
        /// <returns></returns>
        public string RightsString()
        {
            return this.Rights.ToString();
        }

        /// <summary>
        /// String representation on Rights property
        /// </summary>
        /// <returns></returns>
        public string OldRightsString()
        {
            // OldRights is null whenever either rule was missing; an empty string is returned then.
            return this.OldRights != null ? this.OldRights.ToString() : string.Empty;
        }
    }
}
