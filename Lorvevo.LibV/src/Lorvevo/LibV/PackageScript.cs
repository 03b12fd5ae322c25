/*
 * Holds one package script and moves it to and from manifest XML. FromXml reads an event element
 * into a new instance, filling Path and Arguments through their encoded text. ToXmlNode writes the
 * same fields back through the package's element and attribute helpers. Nullable flags and Timeout
 * stay null when their attributes are missing, and null values are left out again when writing.
 * ToXmlString puts the execution context in front of the written element.
 */
using System;
using System.Globalization;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV
{
    /// <summary>
    /// A script the client runs on a package event (the element name: StartProcess,
    /// AddPackage, PublishPackage ...), in the user or the machine context.
    /// </summary>
    public class PackageScript : AppVPackageObjectBase
    {
        public string EventName { get; set; }

        public PackageScriptContext ExecutionContext { get; set; }

        public ParseableString Path { get; private set; }

        public ParseableString Arguments { get; private set; }

        public bool Wait { get; set; }

        public int? Timeout { get; set; }

        public bool? RollbackOnError { get; set; }

        public bool? RunInVirtualEnvironment { get; set; }

        /// <summary>The application whose start or exit runs the script (process events only).</summary>
        public VirtualApplication Application { get; set; }

        /// <summary>
        /// Path and Arguments start with no text and tie to this package; FromXml and callers fill
        /// them by setting Encoded.
        /// </summary>
        public PackageScript(AppVPackage package, string eventName, PackageScriptContext context)
        {
            SetPackage(package);
            EventName = eventName;
            ExecutionContext = context;
            Path = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            Arguments = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        internal static PackageScript FromXml(XmlNode node, XmlNamespaceManager nsmgr, AppVPackage package, PackageScriptContext context)
        {
            // The element's local name, without its prefix, becomes EventName, and ToXmlNode later
            // writes it back as the element name.
            var script = new PackageScript(package, node.LocalName, context);
            // bool.Parse accepts only true or false in any letter case, so other text such as 1
            // throws a FormatException here.
            if (node.Attributes["RunInVirtualEnvironment"] != null)
                script.RunInVirtualEnvironment = bool.Parse(node.Attributes["RunInVirtualEnvironment"].Value);
            // Children are matched by local name only; unknown children are skipped, and a
            // repeated child overwrites the value set by the earlier one.
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.LocalName)
                {
                    case "Path":
                        script.Path.Encoded = child.InnerText;
                        break;
                    case "Arguments":
                        script.Arguments.Encoded = child.InnerText;
                        break;
                    // An empty Wait element still turns Wait on; Timeout and RollbackOnError stay
                    // null unless their attributes are present.
                    case "Wait":
                        script.Wait = true;
                        if (child.Attributes["Timeout"] != null)
                            script.Timeout = int.Parse(child.Attributes["Timeout"].Value, CultureInfo.InvariantCulture);
                        if (child.Attributes["RollbackOnError"] != null)
                            script.RollbackOnError = bool.Parse(child.Attributes["RollbackOnError"].Value);
                        break;
                    case "ApplicationId":
                        script.Application = VirtualApplication.FindOrCreate(package, child.InnerText, package.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                        break;
                }
            }
            // This check runs after every child is read, so an element with no Path child, or an
            // empty one, fails however complete the rest is.
            if (script.Path.IsEmpty)
                throw new InvalidAppxManifestElementDataException("appv:Path");
            return script;
        }

        internal XmlNode ToXmlNode(string prefix)
        {
            XmlElement element = GetPackage().AppendElement(EventName, null, GetPackage().GetNamespaceMap()[prefix], prefix);
            if (RunInVirtualEnvironment.HasValue)
                GetPackage().AppendAttribute("RunInVirtualEnvironment", element).Value = RunInVirtualEnvironment.Value ? "true" : "false";
            // Children are written as Path, Arguments, Wait, ApplicationId whatever their order
            // when read, and Path is written even when empty.
            GetPackage().AppendElement("Path", element, null, prefix).InnerText = Path.Encoded;
            if (!Arguments.IsEmpty)
                GetPackage().AppendElement("Arguments", element, null, prefix).InnerText = Arguments.Encoded;
            if (Wait)
            {
                XmlElement wait = GetPackage().AppendElement("Wait", element, null, prefix);
                if (Timeout.HasValue)
                    GetPackage().AppendAttribute("Timeout", wait).Value = Timeout.Value.ToString(CultureInfo.InvariantCulture);
                if (RollbackOnError.HasValue)
                    GetPackage().AppendAttribute("RollbackOnError", wait).Value = RollbackOnError.Value ? "true" : "false";
            }
            if (Application != null)
                GetPackage().AppendElement("ApplicationId", element, null, prefix).InnerText = Application.Id.Encoded;
            return element;
        }

        internal string ToXmlString()
        {
            // For example, a context value and a StartProcess element give the context's name, a
            // colon, then the element written with the appv prefix.
            return ExecutionContext + ":" + ToXmlNode("appv").OuterXml;
        }
    }
}
