/*
 * Turns var elements of an XML document into Windows Installer rows. Parse first takes included
 * vars whose si is not "1". Per-user vars get a component keyed by an HKCU marker registry value,
 * and others get a plain component under TARGETDIR. Each value, split on semicolons, becomes one
 * or more Environment rows. Parse then adds a RemoveRegistry row for each included var whose si is
 * "1". ValReplacement relies on the helper that Parse creates.
 */
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Utils;
using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    class MsiGeneratorEnvironmentParseStrategy : EnvironmentBase, IEnvironmentParseStrategy
    {
        /// <summary>
        /// Null until a Parse call gets past both early returns; ValReplacement dereferences it.
        /// </summary>
        private FormattedHelper _formattedHelper = null;

        public void Parse(XDocument document)
        {
            // Check if Environment should be parsed
            if (!DB.IsOptionApplied(Configurations.TransformUpdate.AddRegistry))
            {
                return;
            }
            if (document.Root == null)
            {
                return;
            }
            _formattedHelper = new FormattedHelper(document.Root);
            var selectedVars = from element in document.Root.Descendants("var")
                               let isSelectedAttr = element.Attribute("si")
                               let isIncludedAttr = element.Attribute("incl")
                               where isSelectedAttr != null && isSelectedAttr.Value.CompareTo("1") != 0 &&
                                             (isIncludedAttr != null && isIncludedAttr.Value.CompareTo("1") == 0)
                               select element;

            foreach (var variable in selectedVars)
            {
                // An id attribute is required; a var without one makes .Value throw
                // NullReferenceException.
                string nodeId = variable.Attribute("id").Value;
                Identifier componentId = null;
                if (variable.Parent != null && variable.Parent.Name.ToString().Equals("user"))
                {
                    Identifier registryRecord = null;
                    componentId = new Identifier("Environment_" + nodeId + "_CU", false);

                    // check wether a registry record for this component is already created
                    if (!DB.Registry.Values.Any(
                        record => record.Root == RegistryRoots.HKeyCurrentUser &&
                        record.Key.ToString().CompareTo(@"Software\[Manufacturer]\[ProductName]\Environment") == 0 &&
                        record.Name.ToString().CompareTo(nodeId) == 0))
                    {
                        // No matching HKCU row exists yet, so one is added under the product's
                        // Environment key, named after the var id. registryRecord stays null when
                        // such a row was already there.
                        registryRecord = DB.Registry.AddRecord(RegistryRoots.HKeyCurrentUser,
                            @"Software\[Manufacturer]\[ProductName]\Environment", variable.Attribute("id").Value, "1", null);
                    }

                    if (!DB.Component.ContainsKey(componentId))
                    {
                        if (registryRecord == null)
                        {
                            // Reached only when the row already existed, so this lookup finds the
                            // same row the Any check matched and reuses its key.
                            registryRecord = DB.Registry.Values.FirstOrDefault(
                               record => record.Root == RegistryRoots.HKeyCurrentUser &&
                                               record.Key.ToString().CompareTo(
                                                       @"Software\[Manufacturer]\[ProductName]\Environment") == 0 &&
                                               record.Name.ToString().CompareTo(nodeId) == 0).Registry;
                        }
                        // The identifier that AddRecord returns replaces componentId, so the
                        // Environment rows below refer to the key actually stored. The marker row
                        // serves as the key path and is then tied to this component.
                        componentId = DB.Component.AddRecord("Environment_" + nodeId + "_CU",
                            new Identifier("TARGETDIR", false), registryRecord, ComponentAttributes.RegistryKeyPath);
                        
                        DB.Registry[registryRecord].Component_ = componentId;
                    }
                    else if (registryRecord != null)
                    {
                        DB.Registry[registryRecord].Component_ = componentId;
                    }
                }
                else
                {
                    componentId = DB.Component.AddRecord("Environment_" + nodeId, new Identifier("TARGETDIR", false), null);
                }

                string resultValue = "";
                string val = "";
                // A var with no child elements keeps val empty and goes to the single-row branch
                // below with an empty string.
                if (variable.HasElements)
                {
                    var varType = variable.Attribute("si").Value;
                    // Maps the var's si to the case to read: si "3" reads case si "2", si "4"
                    // reads case si "4", and any other si, such as "2", reads case si "1".
                    var caseSi = varType == "3" ? "2" : varType == "4" ? "4" : "1";
                    var elementNode = variable.Elements("case").FirstOrDefault(
                         caseElement => caseElement.Attribute("si") != null && caseElement.Attribute("si").Value.CompareTo(caseSi) == 0);

                    if (elementNode != null)
                    {
                        val = elementNode.Value.Trim().Replace("<![CDATA[", "").Replace("]]>", "");
                    }
                    else
                    {
                        val = variable.Value.Replace("<![CDATA[", "").Replace("]]>", "");
                    }
                }

                // Under the Windows Installer Environment value rules, [~] stands for the existing
                // value. A leading "[~];" appends and a trailing ";[~]" prepends, and both markers
                // are kept on every written part.
                string prefix = (val.StartsWith("[~];") ? "[~];" : "");
                string suffix = (val.EndsWith(";[~]") ? ";[~]" : "");
                if (val.Contains(';'))
                {
                    foreach (string part in val.Split(';'))
                    {
                        // For example, "[~];C:\a;C:\b" skips the "[~]" part and writes two rows:
                        // "[~];" plus the rewritten "C:\a", and "[~];" plus the rewritten "C:\b".
                        if (part.Contains("[~]") || string.IsNullOrEmpty(part))
                            continue;
                        resultValue = prefix+ValReplacement(part) + suffix;
                        Identifier environmentId = NewUniqueKey(nodeId);
                        // In Environment table names, "*" marks a system variable, "=" sets the
                        // variable at install and "-" removes it at uninstall.
                        string name = (variable.Parent != null && variable.Parent.Name.ToString().Equals("machine")?"*=-":"=-")
                            + variable.Attribute("name").Value;
                        DB.Environment.Add(environmentId, new EnvironmentRecord(environmentId, name,
                            new Formatted(resultValue), componentId));
                    }
                }
                else
                {
                    resultValue = prefix + ValReplacement(val) + suffix;
                    Identifier environmentId = NewUniqueKey(nodeId);
                    string name = (variable.Parent != null && variable.Parent.Name.ToString().Equals("machine") ? "*=-" : "=-") 
                        + variable.Attribute("name").Value;
                    DB.Environment.Add(environmentId, new EnvironmentRecord(environmentId, name,
                        new Formatted(resultValue), componentId));
                }
            }

            // Second pass over included vars whose si is exactly "1", compared ordinally; none of
            // these get Environment rows.
            var selectedVariables = from element in document.Root.Descendants("var")
                                    let isSelectedAttr = element.Attribute("si")
                                    let isIncludedAttr = element.Attribute("incl")
                                    where isSelectedAttr != null && isSelectedAttr.Value.Equals("1", StringComparison.Ordinal) &&
                                                  (isIncludedAttr != null && isIncludedAttr.Value.Equals("1", StringComparison.Ordinal))
                                    select element;

            foreach (var variable in selectedVariables)
            {
                var name = variable.Attribute("name").Value;
                
                // Schedules removal of the value named by the var's name attribute from the
                // machine-wide environment key.
                DB.RemoveRegistry.AddRecord(RegistryRoots.HKeyMachine,
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", name);
            }
        }

        private string ValReplacement(string val)
        {
            bool enVar = false;
            Identifier identifier = null;
            string resultString;
            if (val.EndsWith("\\")) // HACK to avoid parsing strings that end with 1 slash
            {
                resultString = _formattedHelper.ParseString(val, null);
            }
            else
            {
                resultString = _formattedHelper.ParseString(val, null, false, out identifier, false, true, false);
            }

            // The string was not changed, means that we have to parse it
            if (resultString.CompareTo(val) == 0) 
            {
                // SetEnvToPath sets enVar when it substituted an environment variable. Name
                // substitutions are tried only when it did not, and only when the text has no ":\"
                // drive path.
                resultString = PathParser.SetEnvToPath(resultString, ref enVar, false);
                if (!enVar)
                {
                    if (!resultString.Contains(@":\"))
                    {
                        
                        // Compares against this machine's expanded value: on a computer named
                        // HOST, the part "HOST" becomes "[%COMPUTERNAME]", the formatted reference
                        // to that variable.
                        string tmp = EnvironmentVariables.TryToExpandEnvVar("%COMPUTERNAME%");
                        if (!String.IsNullOrEmpty(tmp) && resultString.CompareTo(tmp) == 0)
                        {
                            resultString = "[%COMPUTERNAME]";
                        }

                        tmp = EnvironmentVariables.TryToExpandEnvVar("%USERNAME%");
                        if (!String.IsNullOrEmpty(tmp) && resultString.CompareTo(tmp) == 0)
                        {
                            resultString = "[%USERNAME]";
                        }
                    }
                }
            }
        
            return resultString;
        }
    }
}
