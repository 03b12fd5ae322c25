/*
 * Runs the WMI query for one snapshot section and wraps each returned row in a
 * CustomManagmentObject. The static map turns a SnapSectionType into the name of a configured WQL
 * select. GetManagementObjectCollection looks that name up in SnapshotConfiguration.WmiSelects,
 * puts the caller's parameters into the select text and executes it. When no configured select
 * matches, GetObjects returns an empty list instead of failing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Snapshots.Constants;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    internal class ManagmentObjectDataAccess : IManagmentObjectDataAccess
    {
        /// <summary>
        /// SNAP_NET_DRIVES and SNAP_NETWORK_DRIVES share the WQLNetworkDrives select. SNAP_REGISTRY
        /// has no select name in this map.
        /// </summary>
        private static Dictionary<SnapSectionType, string> wmiSelectParamDict = new Dictionary<SnapSectionType, string>()
            {
                {SnapSectionType.SNAP_LOC_DRIVES, "WQLLocalDrives"},
                {SnapSectionType.SNAP_NET_DRIVES, "WQLNetworkDrives"},
                {SnapSectionType.SNAP_ENVS, "WQLUserEnvironments"},
                {SnapSectionType.SNAP_SYS_ENVS, "WQLSystemEnvironments"},
                {SnapSectionType.SNAP_PRINTERS, "WQLPrinters"},
                {SnapSectionType.SNAP_NET_CONNS, "WQLNetworkConnections"},
                {SnapSectionType.SNAP_NET_ADAPTERS, "WQLNetworkAdapters"},
                {SnapSectionType.SNAP_REGISTRY, string.Empty},
                {SnapSectionType.SNAP_NETWORK_DRIVES, "WQLNetworkDrives"},
                {SnapSectionType.SNAP_SERVICES, "WQLServices"}
            }
        ;

        /// <summary>
        /// Returns a new empty list and runs no query.
        /// </summary>
        public List<CustomManagmentObject> GetObjects()
        {
            return new List<CustomManagmentObject>();
        }

        public List<CustomManagmentObject> GetObjects(SnapSectionType sectionType, string queryStringParams = null)
        {
            var managementObjects = new List<CustomManagmentObject>();
            var managementObjectCollection = GetManagementObjectCollection(sectionType, queryStringParams);
            if (managementObjectCollection != null)
            {
                foreach (ManagementObject mObj in managementObjectCollection)
                {
                    managementObjects.Add(new CustomManagmentObject(mObj));
                }
            }

            return managementObjects;
        }

        private ManagementObjectCollection GetManagementObjectCollection(SnapSectionType sectionType, string queryStringParams = null)
        {
            string wmiSelectParam = string.Empty;
            if (wmiSelectParamDict.ContainsKey(sectionType))
            {
                wmiSelectParam = wmiSelectParamDict[sectionType];
            }
            // String.CompareTo is culture-sensitive and case-sensitive, so a configured name has
            // to match in case as well as in spelling.
            var wqlSelect = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo(wmiSelectParam) == 0);

            if (!wqlSelect.Any())
            {
                return null;
            }

            // Only the first match is used. Its Select text is a format string: {0} receives
            // queryStringParams, and a null value is treated as empty. Get is what executes the
            // query.
            ManagementObjectSearcher usersearcher = new ManagementObjectSearcher(string.Format(wqlSelect.FirstOrDefault().Select, (queryStringParams ?? string.Empty)));
            return usersearcher.Get();
        }
    }
}
