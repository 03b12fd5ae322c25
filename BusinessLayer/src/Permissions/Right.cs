/*
 * A generic rights holder serialized as a perm element with a rights attribute; the imported
 * aliases point at the file and registry rights enums.
 */
using System.Security.AccessControl;
using System.Xml.Serialization;
using FileSystemRights = System.Security.AccessControl.FileSystemRights;
using RegistryRights = System.Security.AccessControl.RegistryRights;

namespace BusinessLayer.Permissions
{
    [XmlRoot("perm")]
    public class Right<TPermsType>
    {
        public Right() { }

        public Right(TPermsType rights) : this() {
            this.Rights = rights;
        }

        [XmlAttribute("rights")]
        public TPermsType Rights { get; set; }

        /// <summary>
        /// Delegates to the Rights value, so an enum argument prints its flag names.
        /// </summary>
        public override string ToString()
        {
            return this.Rights.ToString();
        }
    }

}
