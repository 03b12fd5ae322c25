/*
 * A file or directory entry with its file system rules. The parameterless constructor is the one
 * XmlSerializer can use, and it leaves Type at its default.
 */
using BusinessLayer.Permissions.Interfaces;
using System;

using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    public class PermissionObjectFile : PermissionObjectBase, IPermissionObject
    {
        public PermissionObjectFile()
        {
            FileSystemPermissions = new List<PermissionRuleFile>();
        }

        public PermissionObjectFile(string path, PermissonType type)
        {
            Type = type;
            Path = path;
            FileSystemPermissions = new List<PermissionRuleFile>();
        }

        /// <summary>
        /// Each rule is written as a repeated rule element directly under the object, with no
        /// wrapping list element.
        /// </summary>
        [XmlElement("rule")]
        public List<PermissionRuleFile> FileSystemPermissions { get; set; }
    }
}
