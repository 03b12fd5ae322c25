using System.Xml.Serialization;

namespace BusinessLayer.Permissions {
    /// <summary>
    /// Includes local and file system permissions
    /// </summary>
    public enum PermissonType {
        /// <summary>
        /// Explicit values. File is 0 and so the default.
        /// </summary>
        File = 0,
        Directory = 1,
        RegKey = 2
    }
}
