/*
 * Holds the identity, inheritance and propagation settings shared by file and registry rules, each
 * stored as an XML attribute.
 */
using BusinessLayer.Permissions.Interfaces;
using MSILayer;
using System.Security.AccessControl;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    public abstract class PermissionRuleBase 
    {
        protected PermissionRuleBase() { }
        protected PermissionRuleBase(string sid, InheritanceFlags inherit, PropagationFlags propagate)
        {
            this.SID = sid;
            this.Inherit = inherit;
            this.Propagate = propagate;
        }

        [XmlAttribute("inherit")]
        public InheritanceFlags Inherit { get; set; }

        [XmlAttribute("propagate")]
        public PropagationFlags Propagate { get; set; }

        [XmlAttribute("sid")]
        public string SID { get; set; }

        /// <summary>
        /// Rules match when the inheritance flags, propagation flags and SID are all equal. The SID
        /// comparison is ordinal and case-sensitive. Rights held by subclasses are not compared, so
        /// two rules that differ only in rights count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) {
                return false;
            }
            PermissionRuleBase rule = obj as PermissionRuleBase;
            return rule != null && this.Inherit == rule.Inherit && this.Propagate == rule.Propagate && this.SID == rule.SID;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
