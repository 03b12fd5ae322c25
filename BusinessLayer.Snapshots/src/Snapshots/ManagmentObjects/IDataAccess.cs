/*
 * Declares the data-access contracts for the WMI-style management objects of a snapshot section
 * and for the product details of a registry key, plus the holder those details come back in.
 */
using System.Collections.Generic;
using BusinessLayer.Snapshots.Constants;
using Microsoft.Win32;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    public interface IManagmentObjectDataAccess
    {
        List<CustomManagmentObject> GetObjects();

        /// <summary>
        /// Overload for one section type; the query parameters are optional and default to null.
        /// </summary>
        List<CustomManagmentObject> GetObjects(SnapSectionType sectionType, string queryStringParams = null);
    }

    public interface IProductInfoDataAccess
    {
        ProductInfoObject GetProductInfo(RegistryKey fndKey);
    }

    /// <summary>
    /// The product details of an uninstall key (values of the same names)
    /// </summary>
    public class ProductInfoObject
    {
        public string DisplayName { get; set; }

        public string Publisher { get; set; }

        public string DisplayVersion { get; set; }

        /// <summary>
        /// The numeric values are nullable, so an unset value stays distinguishable from zero.
        /// </summary>
        public int? Language { get; set; }

        public long? Version { get; set; }

        public int? VersionMajor { get; set; }

        public int? VersionMinor { get; set; }

        public string Comments { get; set; }
    }
}
