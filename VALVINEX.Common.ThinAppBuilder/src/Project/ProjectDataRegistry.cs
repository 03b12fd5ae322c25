using System.Collections.Generic;
using VALVINEX.Common.ThinAppBuilder.Registry;

namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// A registry key by its own name (Item), with its values and subkeys.
    /// </summary>
    public class ProjectDataRegistry
    {
        public string Item { get; set; }

        public List<RegValue> Values { get; set; } = new List<RegValue>();

        public List<ProjectDataRegistry> SubKeys { get; set; } = new List<ProjectDataRegistry>();
    }
}
