/*
 * Holds the fields shared by all WMI row kinds, plus two readers used by CustomManagmentObject.
 * Both readers first scan the object's property list by name, so a name the row lacks returns
 * string.Empty without ever reaching the indexer.
 */
using System.Management;
using BusinessLayer.Common.Utils;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    public class CustomMgnObjectBase 
    {
        public string Name { get; set; }

        public string VariableValue { get; set; }

        public string ProviderName { get; set; }

        public string LocalName { get; set; }

        public string Persistent { get; set; }

        protected string GetWmiString(ManagementObject wmiObject, string propertyName)
        {
            foreach (PropertyData dataInfo in wmiObject.Properties)
            {
                if (dataInfo.Name == propertyName)
                {
                    return wmiObject[propertyName].TryParseToString();
                }
            }

            return string.Empty;
        }

        protected string GetDependentFiles(ManagementObject wmiObject, string propertyName)
        {
            foreach (PropertyData dataInfo in wmiObject.Properties)
            {
                // A null or zero-length array also yields string.Empty, so the caller cannot tell
                // it apart from a missing property.
                if (dataInfo.Name == propertyName && wmiObject["DependentFiles"] != null && ((string[])wmiObject["DependentFiles"]).Length > 0)
                {
                    return string.Join("; ", (string[])wmiObject["DependentFiles"]);
                }
            }

            return string.Empty;
        }
    }
}
