/*
 * Captures one file system access rule as identity, flags and rights for XML output.
 */
using BusinessLayer.Permissions.Interfaces;
using MSILayer;
using System.Security.AccessControl;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    [XmlRoot("perm")]
    public class PermissionRuleFile : PermissionRuleBase, IPermissionRule
    {
        private const FileSystemRights AllRights = FileSystemRights.FullControl;
        public PermissionRuleFile() { }
        public PermissionRuleFile(FileSystemAccessRule rule) : base(rule.IdentityReference.Value, rule.InheritanceFlags, rule.PropagationFlags)
        {
            // Masking with FullControl clears any bit outside it, such as a generic rights bit, so
            // only standard and file-specific rights are stored.
            this.Rights = rule.FileSystemRights & AllRights;
        }

        [XmlAttribute("rights")]
        public FileSystemRights Rights { get; set; }

        /// <summary>
        /// Uses enum formatting, which gives comma-separated flag names such as Read, Synchronize.
        /// </summary>
        public string RightsString()
        {
            return this.Rights.ToString();
        }
    }

}
