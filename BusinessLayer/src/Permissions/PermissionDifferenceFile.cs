/*
 * Describes how one file system allow rule differs between two snapshots. It records the rights
 * the rule grants and, for a changed rule, the rights it granted before. It also renders the rule
 * as an ACE string for the security template.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// File system counterpart of PermissionDifferenceRegistry.
    /// </summary>
    public class PermissionDifferenceFile : PermissionDifferenceBase, IPermissionDifferenceRule
    {
        public PermissionDifferenceFile()
        { }

        public PermissionDifferenceFile(PermissionRuleFile oldperm, PermissionRuleFile newperm)
            : base(oldperm, newperm)
        {
            // The base constructor returns early when both rules are null, so this check is what
            // rejects that case.
            if (oldperm == null && newperm == null)
            {
                throw new ArgumentException("Can not calculate difference between 2 permission rules that are nulls");
            }

            var defperm = newperm ?? oldperm;
            this.Rights = defperm.Rights;
            if (newperm != null && oldperm != null)
            {
                // Old rights are kept only for a changed rule, since an added or removed rule has
                // only one side.
                this.OldRights = new Right<FileSystemRights>(oldperm.Rights);
            }

            var security = new FileSecurity();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(defperm.SID), defperm.Rights, defperm.Inherit, defperm.Propagate, AccessControlType.Allow));
            // The access SDDL of a descriptor holding just this rule is "D:" followed by the ACE.
            // Removing the first two characters leaves the bare ACE, so several can be
            // concatenated.
            this.SDDL = security.GetSecurityDescriptorSddlForm(AccessControlSections.Access).Remove(0, 2);
        }

        [XmlAttribute("rights")]
        public FileSystemRights Rights { get; set; }

        [XmlElement("oldrights")]
        public Right<FileSystemRights> OldRights { get; set; }

        /// <summary>
        /// The setter discards its input; the value is always recomputed from Rights.
        /// </summary>
        [XmlAttribute("am")]
        public UInt32 Am { get { return (UInt32)this.Rights; } set { } }

        /// <summary>
        /// XOR marks the bits that changed: new 0x7 and old 0x5 give 0x2. With no old rights, the
        /// value equals Rights.
        /// </summary>
        [XmlAttribute("xam")]
        public UInt32 Xam { get { return this.OldRights != null ? (UInt32)this.Rights ^ (UInt32)this.OldRights.Rights : (UInt32)this.Rights; } set { } }

        public string RightsString()
        {
            return this.Rights.ToString();
        }

        public string OldRightsString()
        {
            return this.OldRights == null ? string.Empty : this.OldRights.ToString();
        }
    }
}
