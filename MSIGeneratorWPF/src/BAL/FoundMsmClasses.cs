/*
 * Describes file and registry resources taken either from a merge module pool item or from an MSI
 * package item, along with the action chosen for each. FoundMsmBase holds that
 * MsmResourceActionType and exposes one flag per action value, each true only for its own value.
 * The file and registry classes copy fields from the source item and default to LeaveInMsm for
 * merge module items and RemoveFromPackage for package items.
 */
using System;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsmPool.Interfaces;
using MSILayer;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL
{
    public class FoundMsmBase
    {
        public bool IsInMsm
        {
            get { return (Action == MsmResourceActionType.LeaveInMsm); }
        }

        /// <summary>
        /// Settable after construction; the three flags read it on every access.
        /// </summary>
        public MsmResourceActionType Action { get; set; }

        public bool IsRemovedFromPacakge
        {
            get { return (Action == MsmResourceActionType.RemoveFromPackage); }
        }

        public bool IsLeavedInPackage
        {
            get { return (Action == MsmResourceActionType.LeaveInPackage); }
        }
    }

    public class FoundMsmFile : FoundMsmBase
    {
        public FoundMsmFile(IFileItem msmFile)
        {
            Name = msmFile.Name;
            // Only the directory part of the full path is kept; the file name is stored in Name.
            Location = ZlpPathHelper.GetDirectoryPathNameFromFilePath(msmFile.FullPath);
            Version = msmFile.Version.Version;
            // Formatted with the invariant culture so the digits do not depend on the user's
            // locale.
            Size = msmFile.Size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Language = msmFile.Language;

            Action = MsmResourceActionType.LeaveInMsm;
        }

        public FoundMsmFile(BusinessLayer.MsiParser.Interfaces.IMsiFileItem msiFile)
        {
            Name = msiFile.Name;
            Location = ZlpPathHelper.GetDirectoryPathNameFromFilePath(msiFile.MsiFullPath);
            Version = msiFile.Version.Version;
            Size = msiFile.Size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Language = msiFile.Language;

            // Items read from the MSI package default to removal from the package, unlike merge
            // module items.
            Action = MsmResourceActionType.RemoveFromPackage;
        }

        public string Name { get; set; }

        public string Location { get; set; }

        public string Version { get; set; }

        public string Language { get; set; }

        public string Size { get; set; }
    }

    public class FoundMsmReg : FoundMsmBase
    {
        public FoundMsmReg(IRegistryItem item)
        {
            Key = item.FullPath;
            Action = MsmResourceActionType.LeaveInMsm;
            // Value items carry a name and data; a bare key gets empty strings and IsValue false.
            if (item is IRegistryValueItem)
            {
                Name = (item as IRegistryValueItem).Name;
                Value = (item as IRegistryValueItem).Value;
                IsValue = true;
                return;
            }

            Name = string.Empty;
            Value = string.Empty;
            IsValue = false;
        }

        public FoundMsmReg(IMsiRegistryItem item)
        {
            Key = item.FullPath;
            Name = item.Name;
            Value = item.Value;
            Action = MsmResourceActionType.RemoveFromPackage;
            // An entry counts as a bare key only when name and value are both empty and the path
            // lacks a trailing backslash; for example, key Software\A\ with empty name and value
            // still gets IsValue true.
            if (string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Value) && !Key.EndsWith(@"\"))
            {
                IsValue = false;
            }
            else
            {
                IsValue = true;
            }
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Key { get; set; }

        public bool IsValue { get; set; }
    }
}
