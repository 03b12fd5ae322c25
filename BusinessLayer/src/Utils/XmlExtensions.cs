using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace BusinessLayer.Utils
{
    public static class XmlExtensions
    {
        /// <summary>
        /// Extension method to get a value of a node as int
        /// </summary>
        /// <param name="node">XmlNode from wich get the value</param>
        /// <param name="defaultValue">value used when node is null or can't get a int value of the string value node</param>
        /// <returns>int with the content of the node</returns>
        public static int ExtGetInt(this XmlNode node, int defaultValue = 0)
        {
            // For an element, the value comes from its first text child. Other node types, such as
            // attributes, are read directly.
            node = GetNodeValue(node);
            if (node == null)
            {
                return defaultValue;
            }
            int value;
            // A blank or non-numeric value falls back to defaultValue, just as a missing node
            // does.
            if (int.TryParse(node.Value, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Extension method to get a value of a node as boolean
        /// </summary>
        /// <param name="node">XmlNode from wich get the value</param>
        /// <param name="defaultValue">value used when node is null or can't get a boolean value of the string value node</param>
        /// <returns>boolean with the content of the node</returns>
        public static bool ExtGetBool(this XmlNode node, bool defaultValue = false)
        {
            node = GetNodeValue(node);
            if (node == null)
            {
                return defaultValue;
            }
            bool value;
            // Only "true" or "false" is accepted, in any case, with surrounding whitespace
            // allowed. "1" and "yes" give defaultValue.
            if (bool.TryParse(node.Value, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Extension method to get an attribute as int
        /// </summary>
        /// <param name="node">XmlNode in wich sesrch the attribute</param>
        /// <param name="attributeName">string with the attribute name to search</param>
        /// <param name="defaultValue">value to  return when node id null or don't have the attribute sepecified
        /// or the value can't convert to int</param>
        /// <returns>int with the value of particular attribute in the node</returns>
        public static int ExtGetAttrInt(this XmlNode node, string attributeName, int defaultValue = 0)
        {
            // Nodes that cannot carry attributes have null Attributes. A missing attribute indexes
            // to null, which gives defaultValue.
            if (node == null || node.Attributes == null)
            {
                return defaultValue;
            }

            return ExtGetInt(node.Attributes[attributeName], defaultValue);
        }

        /// <summary>
        /// Extension method to get an attribute as boolean
        /// </summary>
        /// <param name="node">XmlNode in wich sesrch the attribute</param>
        /// <param name="attributeName">string with the attribute name to search</param>
        /// <param name="defaultValue">value to  return when node id null or don't have the attribute sepecified
        /// or the value can't convert to boolean</param>
        /// <returns>boolean with the value of particular attribute in the node</returns>
        public static bool ExtGetAttrBool(this XmlNode node, string attributeName, bool defaultValue = false)
        {
            if (node == null || node.Attributes == null)
            {
                return defaultValue;
            }

            return ExtGetBool(node.Attributes[attributeName], defaultValue);
        }

        /// <summary>
        /// Extension method to get a element as int
        /// </summary>
        /// <param name="node">XElement from wich get the value</param>
        /// <param name="defaultValue">value used when node is null or can't get a int value of the string value node</param>
        /// <returns>int with the content of the node</returns>
        public static int ExtGetInt(this XElement node, int defaultValue = 0)
        {
            if (node == null)
            {
                return defaultValue;
            }
            int value;
            // XElement.Value joins all descendant text, so mixed or nested content usually fails
            // to parse and returns defaultValue.
            if (int.TryParse(node.Value, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Extension method to get a element as boolean
        /// </summary>
        /// <param name="node">XElement from wich get the value</param>
        /// <param name="defaultValue">value used when node is null or can't get a boolean value of the string value node</param>
        /// <returns>boolean with the content of the node</returns>
        public static bool ExtGetBool(this XElement node, bool defaultValue = false)
        {
            if (node == null)
            {
                return defaultValue;
            }
            bool value;
            if (bool.TryParse(node.Value, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Extension method to get a int value of a attribute value
        /// </summary>
        /// <param name="attribute">XAttribute from wich get the value</param>
        /// <param name="defaultValue">value to return when node is null or can't get a int value of the string value node
        /// </param>
        /// <returns>int if it's possibly to get the int value of the string value otherwise it returns the default value</returns>
        public static int ExtGetInt(this XAttribute attribute, int defaultValue = 0)
        {
            if (attribute == null)
            {
                return defaultValue;
            }
            int value;
            if (int.TryParse(attribute.Value, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Extension method to get a boolean value of a attribute value
        /// </summary>
        /// <param name="attribute">XAttribute from wich get the value</param>
        /// <param name="defaultValue">value to return when node is null or can't get a boolean value of the string value node
        /// </param>
        /// <returns>boolean if it's possibly to get the boolean value of the string value otherwise it returns the default value</returns>
        public static bool ExtGetBool(this XAttribute attribute, bool defaultValue = false)
        {
            if (attribute == null)
            {
                return defaultValue;
            }
            bool value;
            if (bool.TryParse(attribute.Value, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Extension method to get a string value of a attribute value
        /// </summary>
        /// <param name="attribute">XAttribute from wich get the value</param>
        /// <param name="defaultValue">value to return when attribute is null
        /// </param>
        /// <returns>string if it's possibly to get the string value of the attribute it returns the value of the attribute, 
        /// otherwise it returns the default value</returns>
        public static string ExtGetString(this XAttribute attribute, string defaultValue = null)
        {
            // An empty attribute returns "", not defaultValue.
            if (attribute == null)
            {
                return defaultValue;
            }
            return attribute.Value;
        }

        /// <summary>
        /// Extension method to get an attribute value as int
        /// </summary>
        /// <param name="node">XElement in wich sesrch the attribute</param>
        /// <param name="attributeName">string with the attribute name to search</param>
        /// <param name="defaultValue">value to  return when node id null or don't have the attribute sepecified
        /// or the value can't convert to int</param>
        /// <returns>int with the value of the attribute in the node of with the default value otherwise</returns>
        public static int ExtGetAttrInt(this XElement node, string attributeName, int defaultValue = 0)
        {
            if (node == null || !node.HasAttributes)
            {
                return defaultValue;
            }

            return ExtGetInt(node.Attribute(attributeName), defaultValue);
        }

        /// <summary>
        /// Extension method to get an attribute value as boolean
        /// </summary>
        /// <param name="node">XElement in wich sesrch the attribute</param>
        /// <param name="attributeName">string with the attribute name to search</param>
        /// <param name="defaultValue">value to  return when node id null or don't have the attribute sepecified
        /// or the value can't convert to boolean</param>
        /// <returns>boolean with the value of the attribute in the node of with the default value otherwise</returns>
        public static bool ExtGetAttrBool(this XElement node, string attributeName, bool defaultValue = false)
        {
            if (node == null || !node.HasAttributes)
            {
                return defaultValue;
            }

            return ExtGetBool(node.Attribute(attributeName), defaultValue);
        }

        /// <summary>
        /// Extension method to get an attribute value as string
        /// </summary>
        /// <param name="node">XElement in wich sesrch the attribute</param>
        /// <param name="attributeName">string with the attribute name to search</param>
        /// <param name="defaultValue">value to  return when node id null or don't have the attribute sepecified</param>
        /// <returns>string with the value of the attribute in the node of with the default value otherwise</returns>
        public static string ExtGetAttString(this XElement node, string attributeName, string defaultValue = null)
        {
            if (node == null || !node.HasAttributes)
            {
                return defaultValue;
            }

            return ExtGetString(node.Attribute(attributeName), defaultValue);
        }

        /// <summary>
        /// Gets the specified XmlNode in case it is an Element and its value
        /// </summary>
        /// <param name="node">node</param>
        /// <returns>XmlNode that has the content of the specified node</returns>
        static XmlNode GetNodeValue(XmlNode node)
        {
            // An element with no children counts as no value. An element whose children are all
            // non-text, such as CDATA only, also returns null.
            if (node == null || (node.NodeType == XmlNodeType.Element && !node.HasChildNodes))
            {
                return null;
            }

            if (node.NodeType == XmlNodeType.Element)
            {
                XmlNode result = null;
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Text)
                    {
                        result = childNode;
                        break;
                    }
                }

                return result;
            }

            return node;
        }
    }
}
