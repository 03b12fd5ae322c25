using System;
using System.Xml.Serialization;

namespace BusinessLayer.Configurations {
    /// <summary>
    /// This enum loacates the changes that were made for msi transform in msi project
    /// </summary>
    [Flags]
    public enum TransformUpdate {
        /// <summary>
        /// Separate bits, so changes combine. For example AddFiles | AddRegistry is 0x18.
        /// </summary>
        Properties = 0x1,
        Features = 0x2,
        UpdateFiles = 0x4,
        AddFiles = 0x8,
        AddRegistry = 0x10,
        UpdateRegistry = 0x20,
        AddOrDropFiles = AddFiles,
        AddOrDropRegistry = AddRegistry
    }

    public enum UnsupportedRegistryBehaviour {
        /// <summary>
        /// AddAsBinary is 0, so it is the default behaviour.
        /// </summary>
        AddAsBinary = 0,
        Suppress = 1
    }
}
