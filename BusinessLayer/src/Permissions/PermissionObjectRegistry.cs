/*
 * A registry key entry with its rules. Every constructor sets Type to RegKey, and the path
 * overload chains to the parameterless one so the rule list is also created.
 */
using BusinessLayer.Permissions.Interfaces;

using System;

using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    public class PermissionObjectRegistry : PermissionObjectBase, IPermissionObject
    {
        public PermissionObjectRegistry() {
            Type = PermissonType.RegKey;
            RegistryPermissions = new List<PermissionRuleRegistry>();
        }
        public PermissionObjectRegistry(string path) : this() {
            Path = path;
        }

        [XmlElement("rule")]
        public List<PermissionRuleRegistry> RegistryPermissions { get; set; }
    }

}
