/*
 * Read-only view of one registry value: name, type, full path, value text.
 */
using VALVINEX.Common.ThinAppBuilder.Project;

namespace VALVINEX.Common.ThinAppBuilder.Registry
{
    public interface IRegValue
    {
        string Name { get; }
        RegistryItemType Type { get; }
        string FullPath { get; }
        string Value { get; }
    }
}
