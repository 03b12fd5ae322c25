/*
 * Supplies the generator storage's assembly list: each call returns a new list naming five
 * framework assemblies, PresentationFramework.dll among them, which resolves through the
 * launcher's WPF /lib path.
 */
using System.Collections.Generic;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    internal partial class GeneratorCodeSectionsStorage : ICodeSectionsStorage
    {
        public List<string> GetReferencedAssemblies()
        {
            var result = new List<string>(5);
            result.Add("mscorlib.dll");
            result.Add("System.dll");
            result.Add("System.Core.dll");
            result.Add("System.Xml.dll");
            result.Add("PresentationFramework.dll");
            return result;
        }
    }
}
