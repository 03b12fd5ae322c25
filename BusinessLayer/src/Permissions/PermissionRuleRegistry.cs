/*
 * Captures one registry access rule as identity, flags and rights for XML output.
 */
using BusinessLayer.Permissions.Interfaces;
using MSILayer;
using System.Security.AccessControl;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    public class PermissionRuleRegistry : PermissionRuleBase, IPermissionRule
    {
        private const RegistryRights AllRights = RegistryRights.FullControl;
        public PermissionRuleRegistry() { }

        public PermissionRuleRegistry(RegistryAccessRule rule) : base(rule.IdentityReference.Value, rule.InheritanceFlags, rule.PropagationFlags)
        {
            // Masking with FullControl keeps only the bits FullControl covers and clears the rest,
            // for example generic rights bits.
            this.Rights = rule.RegistryRights & AllRights;
        }

        [XmlAttribute("rights")]
        public RegistryRights Rights { get; set; }

        /// <summary>
        /// Formats the rights through enum ToString, so flag combinations come out as
        /// comma-separated names.
        /// </summary>
        public string RightsString()
        {
            return this.Rights.ToString();
        }
    }
}
