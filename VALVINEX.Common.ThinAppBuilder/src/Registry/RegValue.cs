using VALVINEX.Common.ThinAppBuilder.Project;

namespace VALVINEX.Common.ThinAppBuilder.Registry
{
    /// <summary>
    /// A registry value as it goes into the registry text file: Name and Value are written as
    /// they are, FullPath is the path of its key.
    /// </summary>
    public class RegValue : IRegValue
    {
        public string Name { get; set; }
        public RegistryItemType Type { get; set; }
        public string FullPath { get; set; }
        public string Value { get; set; }
    }
}
