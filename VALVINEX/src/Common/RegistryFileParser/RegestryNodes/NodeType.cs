/*
 * Classifies a node as a registry key, a value, or undefined.
 */
namespace VALVINEX.Common.RegistryFileParser.RegestryNodes
{
    public enum NodeType
    {
        Undefined, RegKey, RegValue
    }
}
