/*
 * Static helpers that read and write attributes, set element text, place a node under a parent and
 * copy an element subtree into another namespace. FindAttribute, InsertChild and ChangeNamespace
 * do the real work, and nearly every other method forwards to one of them under another name.
 * XmlConfigHelpers and XmlNodeExtensions add no logic of their own and pass straight into
 * XmlHelper. None of the methods keep state, so they can be called in any order. A node that comes
 * from another document is imported before it is placed, and a namespace-changed copy is left
 * unattached for the caller to place.
 */
using System;
using System.Xml;

namespace Helpers
{
    /// <summary>
    /// Small XML operations the manifest and configuration writers share: attribute access,
    /// placing a node (from any document) under a parent, and moving a built subtree into
    /// another namespace. Several names stand for each operation; all of them land here.
    /// </summary>
    internal static class XmlHelper
    {
        #region Attributes

        /// <summary>
        /// A null node, or a node whose Attributes collection is null, counts as having no
        /// attribute, so every caller reads that case as missing. Without a namespace the lookup
        /// matches the qualified name (for example "p:Name"). With a namespace it matches the local
        /// name within that namespace URI.
        /// </summary>
        private static XmlAttribute FindAttribute(XmlNode node, string name, string namespaceUri)
        {
            if (node == null || node.Attributes == null)
                return null;
            return namespaceUri == null ? node.Attributes[name] : node.Attributes[name, namespaceUri];
        }

        /// <summary>
        /// A null node gives false instead of throwing.
        /// </summary>
        internal static bool HasAttribute(XmlNode node, string name, string namespaceUri = null)
        {
            return FindAttribute(node, name, namespaceUri) != null;
        }

        /// <summary>
        /// These names look up a plain name only and never pass a namespace.
        /// </summary>
        internal static bool HasAttributeData(XmlNode node, string name) { return HasAttribute(node, name); }
        internal static bool IsAttributeDefined(XmlNode node, string name) { return HasAttribute(node, name); }

        /// <summary>The attribute's value, or null where the node has no such attribute.</summary>
        internal static string GetAttribute(XmlNode node, string name, string namespaceUri = null)
        {
            XmlAttribute attribute = FindAttribute(node, name, namespaceUri);
            // An attribute that is present but empty returns "", which callers can tell apart from
            // null for a missing attribute.
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// These names need the namespace argument; passing null gives the same plain-name lookup
        /// as GetAttribute's default.
        /// </summary>
        internal static string GetAttributeValue(XmlNode node, string name, string namespaceUri) { return GetAttribute(node, name, namespaceUri); }
        internal static string GetStringAttribute(XmlNode node, string name, string namespaceUri) { return GetAttribute(node, name, namespaceUri); }
        internal static string Attr(XmlNode node, string name, string namespaceUri) { return GetAttribute(node, name, namespaceUri); }
        internal static string AttributeValue(XmlNode node, string name, string namespaceUri) { return GetAttribute(node, name, namespaceUri); }

        /// <summary>Sets the attribute, creating it where missing (namespaced when namespaceUri is given).</summary>
        internal static void SetAttribute(XmlNode node, string name, string value, string namespaceUri)
        {
            XmlAttribute attribute = FindAttribute(node, name, namespaceUri);
            if (attribute == null)
            {
                // CreateAttribute has to be called on the document that will own the attribute:
                // the node itself when it is a document, otherwise its OwnerDocument.
                XmlDocument document = node as XmlDocument ?? node.OwnerDocument;
                // With a namespace the name is taken as a qualified name, so "p:Name" produces
                // prefix p and local name Name in that namespace.
                attribute = namespaceUri == null ? document.CreateAttribute(name) : document.CreateAttribute(name, namespaceUri);
                node.Attributes.Append(attribute);
            }
            // An existing attribute keeps its place in the attribute list and only its value
            // changes. Setting Version to "2" on <a Version="1" Id="x"/> gives <a Version="2"
            // Id="x"/>.
            attribute.Value = value;
        }

        /// <summary>
        /// Every name on these lines overwrites an existing attribute as well; none of them fails
        /// or adds a second copy.
        /// </summary>
        internal static void AddAttribute(XmlNode node, string name, string value, string namespaceUri) { SetAttribute(node, name, value, namespaceUri); }
        internal static void WriteAttribute(XmlNode node, string name, string value, string namespaceUri) { SetAttribute(node, name, value, namespaceUri); }
        internal static void SetStringAttribute(XmlNode node, string name, string value, string namespaceUri) { SetAttribute(node, name, value, namespaceUri); }
        internal static void AddStringAttribute(XmlNode node, string name, string value, string namespaceUri) { SetAttribute(node, name, value, namespaceUri); }
        internal static void SetAttributeData(XmlNode node, string name, string value, string namespaceUri) { SetAttribute(node, name, value, namespaceUri); }

        #endregion

        #region Text

        /// <summary>
        /// A null text becomes an empty string. Setting InnerText replaces all existing children of
        /// the node with the single text.
        /// </summary>
        internal static void SetInnerText(XmlNode node, string text) { node.InnerText = text ?? string.Empty; }
        internal static void SetText(XmlNode node, string text) { SetInnerText(node, text); }
        internal static void SetValue(XmlNode node, string text) { SetInnerText(node, text); }
        /// <summary>
        /// AppendText, Append and AppendContent replace the current text too; they do not add to
        /// it.
        /// </summary>
        internal static void AppendText(XmlNode node, string text) { SetInnerText(node, text); }
        internal static void Append(XmlNode node, string text) { SetInnerText(node, text); }
        internal static void AppendContent(XmlNode node, string text) { SetInnerText(node, text); }

        #endregion

        #region Placing nodes

        /// <summary>
        /// Puts child under parent (imported first when it belongs to another document): after
        /// the reference node when after is true, before it otherwise; without a reference, last
        /// or first. A null child is ignored. Returns the node that now sits under parent.
        /// </summary>
        internal static XmlNode InsertChild(XmlNode parent, XmlNode child, XmlNode reference, bool after)
        {
            // When parent or child is null nothing changes and the result is null.
            if (parent == null || child == null)
                return null;
            XmlDocument document = parent as XmlDocument ?? parent.OwnerDocument;
            // A deep import copies the whole subtree into the parent's document, so the caller's
            // node stays untouched in its own document and the copy is what gets placed. A node
            // already in this document is moved instead, which detaches it from its current
            // parent.
            if (child.OwnerDocument != document)
                child = document.ImportNode(child, true);
            // With no reference node, after=true appends the child last and after=false prepends
            // it first.
            if (reference == null)
                return after ? parent.AppendChild(child) : parent.PrependChild(child);
            // The reference node has to be a child of parent, or XmlNode.InsertAfter and
            // InsertBefore throw.
            return after ? parent.InsertAfter(child, reference) : parent.InsertBefore(child, reference);
        }

        /// <summary>
        /// Every name on these lines behaves the same as InsertChild. CreateAndAppendChild creates
        /// nothing, InsertAfter still inserts before when after is false, and AppendChild prepends
        /// when after is false and there is no reference.
        /// </summary>
        internal static XmlNode InsertNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AppendChild(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AppendContent(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AppendNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AddNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AddChildNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode InsertAfter(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode CreateAndAppendChild(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AppendImportedChild(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AppendFragmentToNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode SafeInsertNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode ApplyTransferNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode AppendAppxChildNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }
        internal static XmlNode CopyXmlNode(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return InsertChild(parent, child, reference, after); }

        /// <summary>As InsertChild, unless parent already holds an equal child (same XML).</summary>
        internal static XmlNode AppendChildIfNotAlreadyPresent(XmlNode parent, XmlNode child, XmlNode reference, bool after)
        {
            // Null parent or child returns null here as well, before any comparison is made.
            if (parent == null || child == null)
                return null;
            // Only direct children are checked, by exact OuterXml text, so the element name, the
            // attribute order, the whitespace and the content all have to match. <a x="1"/>
            // returns an existing <a x="1"/>, while <a x="2"/> or <a y="0" x="1"/> is inserted.
            foreach (XmlNode existing in parent.ChildNodes)
                if (existing.OuterXml == child.OuterXml)
                    return existing;
            // The comparison runs before any import. OuterXml does not depend on the owner
            // document, so a node from another document is still recognised as a duplicate.
            return InsertChild(parent, child, reference, after);
        }

        /// <summary>
        /// The XPath is evaluated relative to node, and any prefix used in it has to be registered
        /// in namespaceManager. The result is true when at least one node matches.
        /// </summary>
        internal static bool IsNodeElementPresent(XmlNode node, string xpath, XmlNamespaceManager namespaceManager)
        {
            return node.SelectSingleNode(xpath, namespaceManager) != null;
        }

        #endregion

        #region Namespaces

        /// <summary>
        /// A copy of the subtree (in the same document) whose elements carry the given prefix and
        /// namespace; attributes and text are kept.
        /// </summary>
        internal static XmlNode ChangeNamespace(XmlNode node, string prefix, string namespaceUri)
        {
            // Null and non-element nodes come back as the same instance, not copied. Only elements
            // get a new node.
            if (node == null || node.NodeType != XmlNodeType.Element)
                return node;
            // The copy is made in the source node's document but is not attached anywhere. The
            // caller places it, for example through InsertChild.
            XmlDocument document = node.OwnerDocument;
            // A null prefix or URI becomes empty, and an empty URI puts the element in no
            // namespace. With prefix "p" and URI U, <q:Item> becomes <p:Item> in U.
            XmlElement copy = document.CreateElement(prefix ?? string.Empty, node.LocalName, namespaceUri ?? string.Empty);
            foreach (XmlAttribute attribute in node.Attributes)
            {
                // Existing namespace declarations are dropped, because the copy's namespace comes
                // from the new prefix and URI. Other attributes keep their own names and
                // namespaces.
                if (attribute.Prefix == "xmlns" || attribute.Name == "xmlns")
                    continue;
                // Each attribute is cloned, so the source element keeps its attributes.
                copy.Attributes.Append((XmlAttribute)attribute.CloneNode(true));
            }
            foreach (XmlNode child in node.ChildNodes)
                copy.AppendChild(child.NodeType == XmlNodeType.Element ? ChangeNamespace(child, prefix, namespaceUri) : child.CloneNode(true));
            return copy;
        }

        /// <summary>
        /// Each of these names only rewrites the namespace. Strip, SelectMatchingNode and
        /// PackUpStructure neither remove nor select anything.
        /// </summary>
        internal static XmlNode ConvertNamespace(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode SetNamespace(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode ApplyNamespace(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode RenameNamespace(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode Strip(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode SelectMatchingNode(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode CreateFragmentNode(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }
        internal static XmlNode PackUpStructure(XmlNode node, string prefix, string namespaceUri) { return ChangeNamespace(node, prefix, namespaceUri); }

        #endregion
    }

    /// <summary>The same operations under the names the configuration writers use.</summary>
    internal static class XmlConfigHelpers
    {
        internal static void SetAttribute(XmlNode node, string name, string value, string namespaceUri) { XmlHelper.SetAttribute(node, name, value, namespaceUri); }
        /// <summary>
        /// Unlike XmlHelper.SetText, this returns the node so that calls can be chained.
        /// </summary>
        internal static XmlNode SetText(XmlNode node, string text) { XmlHelper.SetInnerText(node, text); return node; }
        internal static XmlNode InsertChild(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return XmlHelper.InsertChild(parent, child, reference, after); }
        /// <summary>
        /// Inserts only when no direct child of parent already has the same OuterXml; otherwise it
        /// returns that existing child.
        /// </summary>
        internal static XmlNode AppendElementIfAbsent(XmlNode parent, XmlNode child, XmlNode reference, bool after) { return XmlHelper.AppendChildIfNotAlreadyPresent(parent, child, reference, after); }
        internal static XmlNode ChangeNamespace(XmlNode node, string prefix, string namespaceUri) { return XmlHelper.ChangeNamespace(node, prefix, namespaceUri); }
    }

    /// <summary>Attribute access on nodes, as extension methods.</summary>
    internal static class XmlNodeExtensions
    {
        /// <summary>
        /// Both names look up a plain name only, with no namespace.
        /// </summary>
        internal static bool HasAttribute(this XmlNode node, string name) { return XmlHelper.HasAttribute(node, name); }
        internal static bool Exists(this XmlNode node, string name) { return XmlHelper.HasAttribute(node, name); }
        internal static string GetAttributeValue(this XmlNode node, string name, string namespaceUri) { return XmlHelper.GetAttribute(node, name, namespaceUri); }
        internal static string GetAttributeString(this XmlNode node, string name, string namespaceUri) { return XmlHelper.GetAttribute(node, name, namespaceUri); }
        /// <summary>
        /// namespaceUri defaults to null here, which gives a plain-name attribute.
        /// </summary>
        internal static void SetAttributeString(this XmlNode node, string name, string value, string namespaceUri = null) { XmlHelper.SetAttribute(node, name, value, namespaceUri); }
    }
}
