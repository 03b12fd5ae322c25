/*
 * Turns one WMI result row into an object made entirely of string properties, so that rows from
 * drive, environment, service, network, PnP device and printer queries can all be handled as one
 * type. The constructor that takes a ManagementObject runs PropertyMappings, which reads every
 * property by name through the base-class helpers. A property the row lacks becomes string.Empty
 * rather than null. Some values are also reshaped while they are read: Persistent is lower-cased,
 * doubled backslashes in PathName are collapsed, four flag fields pass through
 * TryParseBooleanToString, and the DependentFiles array is joined into one string.
 */
using System.Management;
using BusinessLayer.Common.Utils;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    public class CustomManagmentObject : CustomMgnObjectBase
    {
        /// <summary>
        /// Leaves every property null, unlike the mapping constructor, which fills each one from a
        /// WMI row.
        /// </summary>
        public CustomManagmentObject()
        {
        }

        /// <summary>
        /// mObj is only read here and is not stored. It must not be null, because PropertyMappings
        /// enumerates its properties.
        /// </summary>
        public CustomManagmentObject(ManagementObject mObj)
        {
            PropertyMappings(mObj);
        }

        public string ResourceType { get; set; }

        public string RemotePath { get; set; }

        public string DisplayName { get; set; }

        public string PathName { get; set; }

        public string StartMode { get; set; }

        public string StartName { get; set; }

        public string ErrorControl { get; set; }

        public string Description { get; set; }

        public string AcceptPause { get; set; }

        public string AcceptStop { get; set; }

        public string Caption { get; set; }

        public string CreationClassName { get; set; }

        public string DesktopInteract { get; set; }

        public string InstallDate { get; set; }

        public string Started { get; set; }

        public string State { get; set; }

        public string ServiceType { get; set; }

        public string TagId { get; set; }

        public string DeviceID { get; set; }

        public string GUID { get; set; }

        public string InterfaceIndex { get; set; }

        public string NetConnectionID { get; set; }

        public string MACAddress { get; set; }

        public string PNPDeviceID { get; set; }

        public string ProductName { get; set; }

        public string ServiceName { get; set; }

        public string Index { get; set; }

        public string DriverName { get; set; }

        public string PortName { get; set; }

        public string ServerName { get; set; }

        public string ShareName { get; set; }

        public string PrintProcessor { get; set; }

        public string DependentFiles { get; set; }

        public string ConfigFile { get; set; }

        public string DataFile { get; set; }

        public string DefaultDataType { get; set; }

        public string DriverPath { get; set; }

        public string FilePath { get; set; }

        public string InfName { get; set; }

        public string MonitorName { get; set; }


        /// <summary>
        /// Reads all fields for every row, whatever WMI class produced it. A service row therefore
        /// ends up with empty printer and adapter fields, and the other row kinds fare the same
        /// way.
        /// </summary>
        private void PropertyMappings(ManagementObject mObj)
        {
            // Common properties
            Name = GetWmiString(mObj, "Name");
            VariableValue = GetWmiString(mObj, "VariableValue");
            ProviderName = GetWmiString(mObj, "ProviderName");
            LocalName = GetWmiString(mObj, "LocalName");
            Persistent = GetWmiString(mObj, "Persistent");

            // Only a non-empty value is lower-cased; for example, "TRUE" becomes "true".
            if (Persistent != string.Empty)
                Persistent = Persistent.ToLower();

            // Network drive & Local drive
            ResourceType = GetWmiString(mObj, "ResourceType");
            RemotePath = GetWmiString(mObj, "RemotePath");

            // Service properties
            DisplayName = GetWmiString(mObj, "DisplayName");
            PathName = GetWmiString(mObj, "PathName");
            // Collapses each doubled backslash to one, so C:\\Windows\\svc.exe becomes
            // C:\Windows\svc.exe. A UNC prefix such as \\server is collapsed the same way, to
            // \server.
            if (PathName.Contains("\\\\"))
            {
                PathName = PathName.Replace("\\\\", "\\");
            }
            StartMode = GetWmiString(mObj, "StartMode");
            StartName = GetWmiString(mObj, "StartName");
            ErrorControl = GetWmiString(mObj, "ErrorControl");
            Description = GetWmiString(mObj, "Description");
            // AcceptPause, AcceptStop, DesktopInteract and Started go through
            // TryParseBooleanToString instead of being stored as the raw WMI text.
            AcceptPause = GetWmiString(mObj, "AcceptPause").TryParseBooleanToString();
            AcceptStop = GetWmiString(mObj, "AcceptStop").TryParseBooleanToString();
            Caption = GetWmiString(mObj, "Caption");
            CreationClassName = GetWmiString(mObj, "CreationClassName");
            DesktopInteract = GetWmiString(mObj, "DesktopInteract").TryParseBooleanToString();
            InstallDate = GetWmiString(mObj, "InstallDate");
            Started = GetWmiString(mObj, "Started").TryParseBooleanToString();
            State = GetWmiString(mObj, "State");
            ServiceType = GetWmiString(mObj, "ServiceType");
            TagId = GetWmiString(mObj, "TagId");

            // Network adapter
            DeviceID = GetWmiString(mObj, "DeviceID");
            GUID = GetWmiString(mObj, "GUID");
            InterfaceIndex = GetWmiString(mObj, "InterfaceIndex");

            // Network connection
            NetConnectionID = GetWmiString(mObj, "NetConnectionID");

            // Network adapter configuration
            MACAddress = GetWmiString(mObj, "MACAddress");

            //Pnp device
            PNPDeviceID = GetWmiString(mObj, "PNPDeviceID");
            ProductName = GetWmiString(mObj, "ProductName");
            ServiceName = GetWmiString(mObj, "ServiceName");

            //Printer properties
            Index = GetWmiString(mObj, "Index");
            DriverName = GetWmiString(mObj, "DriverName");
            PortName = GetWmiString(mObj, "PortName");
            ServerName = GetWmiString(mObj, "ServerName");
            ShareName = GetWmiString(mObj, "ShareName");
            PrintProcessor = GetWmiString(mObj, "PrintProcessor");
            // In WMI, DependentFiles holds a string array, so GetDependentFiles joins it: {a.dll,
            // b.dll} becomes "a.dll; b.dll". An empty or missing array becomes string.Empty.
            DependentFiles = GetDependentFiles(mObj, "DependentFiles");
            ConfigFile = GetWmiString(mObj, "ConfigFile");
            DataFile = GetWmiString(mObj, "DataFile");
            DefaultDataType = GetWmiString(mObj, "DefaultDataType");
            DriverPath = GetWmiString(mObj, "DriverPath");
            FilePath = GetWmiString(mObj, "FilePath");
            InfName = GetWmiString(mObj, "InfName");
            MonitorName = GetWmiString(mObj, "MonitorName");
        }
    }
}
