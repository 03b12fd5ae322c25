/*
 * Satisfies the environment parse-strategy interface but reads nothing from the document and
 * changes no state.
 */
using System.Xml.Linq;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    internal class AppDeployEnvironmentParseStrategy : EnvironmentBase, IEnvironmentParseStrategy
    {
        public void Parse(XDocument document)
        {
            // Not supported
        }
    }
}
