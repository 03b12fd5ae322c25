/*
 * Base for a secured object recorded in a snapshot, serialized as path and type attributes.
 */
using System;
using System.Xml.Serialization;
using FileSystemRights = System.Security.AccessControl.FileSystemRights;
using RegistryRights = System.Security.AccessControl.RegistryRights;

namespace BusinessLayer.Permissions
{
    public abstract class PermissionObjectBase
    {
        [XmlAttribute("path")]
        public string Path { get; set; }

        [XmlAttribute("type")]
        public PermissonType Type { get; set; }

        /// <summary>
        /// Two objects match when both are permission objects of the same type and their paths
        /// agree ignoring case, so C:\Temp and c:\temp compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PermissionObjectBase p = obj as PermissionObjectBase;
            return p != null && Type == p.Type && Path.Equals(p.Path, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
