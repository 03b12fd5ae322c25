using System.Collections.Generic;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    /// <summary>
    /// A code section ready to compile: its C# source and the assemblies it references.
    /// </summary>
    internal class CodeSection
    {
        public string Source { get; set; }

        public List<string> ReferencedAssemblies { get; set; }
    }
}
