/*
 * Moves environment-variable settings between a package manifest's XML and an
 * EnvironmentVariableSubsystem. ReadEnvironmentVariables fills the subsystem's Variables and
 * DeletedVariables from the Include and Delete children of an appv:EnvironmentVariables element.
 * WriteEnvironmentVariables builds a new extension element holding that data, and
 * UpdateEnvironmentVariables edits an existing manifest in place. All three depend on the "appv"
 * prefix resolving in both the namespace manager and the package's namespace map. Variables are
 * turned into XML by each VirtualEnvironmentVariable itself, while deleted variables travel only
 * as names in a Name attribute.
 */
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
	internal sealed class EnvironmentVariablesXmlHandler : AppVPackageObjectBase
	{
		/// <summary>
		/// Appends to the subsystem's existing lists without clearing them; scope is passed
		/// unchanged to each VirtualEnvironmentVariable and may be null.
		/// </summary>
		internal static void ReadEnvironmentVariables(XmlNode parentNode, XmlNamespaceManager namespaceManager, AppVPackage package, EnvironmentVariableSubsystem subsystem, string scope = null)
		{
			// Every element child of Include becomes one variable whatever its element name, with
			// the node itself handed to the VirtualEnvironmentVariable constructor.
			XmlNodeList variableNodes = parentNode.SelectNodes("appv:EnvironmentVariables/appv:Include/*", namespaceManager);
			if (variableNodes != null)
			{
				foreach (XmlNode variableNode in variableNodes)
				{
					VirtualEnvironmentVariable virtualEnvironmentVariable = new VirtualEnvironmentVariable(package, variableNode, namespaceManager, scope);
					subsystem.Variables.Add(virtualEnvironmentVariable);
				}
			}
			XmlNodeList deletedNodes = parentNode.SelectNodes("appv:EnvironmentVariables/appv:Delete/*", namespaceManager);
			if (deletedNodes != null)
			{
				foreach (XmlNode deletedNode in deletedNodes)
				{
					// Delete entries that lack a Name attribute are skipped without any error.
					if (XmlHelper.HasAttribute(deletedNode, "Name"))
					{
						string variableName = XmlHelper.GetAttribute(deletedNode, "Name", null);
						subsystem.DeletedVariables.Add(variableName);
					}
				}
			}
		}

		internal static void WriteEnvironmentVariables(XmlNode parentNode, XmlNamespaceManager namespaceManager, AppVPackage package, EnvironmentVariableSubsystem subsystem, ApplicationsSubsystem applications)
		{
			// With neither variables nor deleted names, nothing at all is written, so no empty
			// extension element appears in the manifest.
			if (subsystem.Variables.Count == 0 && subsystem.DeletedVariables.Count == 0)
			{
				return;
			}
			// The extension is built detached and attached to parentNode only at the end, once its
			// Include and Delete children are filled.
			XmlElement extensionElement = ManifestExtensionBase.CreateExtensionElement(namespaceManager, package, "AppV.EnvironmentVariables", AppVFormatVersion.Version50, "appv");
			XmlElement environmentVariablesElement = package.AppendElement("EnvironmentVariables", extensionElement, package.GetNamespaceMap()["appv"], "appv");
			// Include and Delete are each written only when they have entries.
			if (subsystem.Variables.Count > 0)
			{
				XmlElement includeElement = package.AppendElement("Include", environmentVariablesElement, package.GetNamespaceMap()["appv"], "appv");
				foreach (VirtualEnvironmentVariable virtualEnvironmentVariable in subsystem.Variables)
				{
					XmlNode variableNode = virtualEnvironmentVariable.ToXmlNode("appv");
					XmlHelper.InsertNode(includeElement, variableNode, null, true);
				}
			}
			if (subsystem.DeletedVariables.Count > 0)
			{
				XmlElement deleteElement = package.AppendElement("Delete", environmentVariablesElement, package.GetNamespaceMap()["appv"], "appv");
				foreach (string variableName in subsystem.DeletedVariables)
				{
					// Each deleted name gets its own Variable element with a Name attribute, the
					// same shape ReadEnvironmentVariables reads back.
					XmlElement variableElement = package.AppendElement("Variable", deleteElement, package.GetNamespaceMap()["appv"], "appv");
					package.AppendAttribute("Name", variableElement).InnerText = variableName;
				}
			}
			XmlHelper.InsertNode(parentNode, extensionElement, null, true);
		}

		/// <summary>
		/// Works on the manifest's existing EnvironmentVariables element: it removes that element
		/// when the subsystem is empty, creates it when it is missing, and appends newly built
		/// Include and Delete children from the subsystem.
		/// </summary>
		internal static void UpdateEnvironmentVariables(XmlNode parentNode, XmlNamespaceManager namespaceManager, AppVPackage package, EnvironmentVariableSubsystem subsystem, ApplicationsSubsystem applications)
		{
			XmlNode environmentVariablesNode = parentNode.SelectSingleNode("appv:EnvironmentVariables", namespaceManager);
			// If the subsystem is empty and there is no element either, none of the later branches
			// runs and the document is left unchanged.
			if (subsystem.Variables.Count == 0 && subsystem.DeletedVariables.Count == 0 && environmentVariablesNode != null)
			{
				parentNode.RemoveChild(environmentVariablesNode);
				return;
			}
			if (environmentVariablesNode == null && (subsystem.Variables.Count > 0 || subsystem.DeletedVariables.Count > 0))
			{
				XmlElement environmentElement = package.AppendElement("EnvironmentVariables", null, package.GetNamespaceMap()["appv"], "appv");
				// The new element is passed through RenameNamespace with the URI the manager
				// resolves for appv before insertion, the same step applied to Include and Delete
				// below.
				XmlHelper.InsertNode(parentNode, XmlHelper.RenameNamespace(environmentElement, string.Empty, namespaceManager.LookupNamespace("appv")), null, true);
				// Selecting again means the Include and Delete children below go under the element
				// that is now in the document.
				environmentVariablesNode = parentNode.SelectSingleNode("appv:EnvironmentVariables", namespaceManager);
			}
			if (subsystem.Variables.Count > 0)
			{
				// Built with a null parent and inserted only after all variables have been added
				// to it.
				XmlElement includeElement = package.AppendElement("Include", null, package.GetNamespaceMap()["appv"], "appv");
				foreach (VirtualEnvironmentVariable virtualEnvironmentVariable in subsystem.Variables)
				{
					XmlNode variableNode = virtualEnvironmentVariable.ToXmlNode("appv");
					XmlHelper.InsertNode(includeElement, variableNode, null, true);
				}
				XmlHelper.InsertNode(environmentVariablesNode, XmlHelper.RenameNamespace(includeElement, string.Empty, namespaceManager.LookupNamespace("appv")), null, true);
			}
			if (subsystem.DeletedVariables.Count > 0)
			{
				XmlElement deleteElement = package.AppendElement("Delete", null, package.GetNamespaceMap()["appv"], "appv");
				foreach (string variableName in subsystem.DeletedVariables)
				{
					XmlElement variableElement = package.AppendElement("Variable", deleteElement, package.GetNamespaceMap()["appv"], "appv");
					package.AppendAttribute("Name", variableElement).InnerText = variableName;
				}
				XmlHelper.InsertNode(environmentVariablesNode, XmlHelper.RenameNamespace(deleteElement, string.Empty, namespaceManager.LookupNamespace("appv")), null, true);
			}
		}
	}
}
