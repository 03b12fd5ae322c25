/*
 * Builds the Property table from the parsed document, starting from a fixed set of seven property
 * names with default values. Parse walks that set in order and, when the document holds at least
 * one ProductInformation descendant, replaces the five product-related defaults with values from
 * the first one. INSTALLLEVEL and ROOTDRIVE always keep their defaults. Each name becomes a
 * PropertyRecord and is passed to Add under the record's Property key. The dictionary is static,
 * so every new instance resets it for all instances, and Parse writes the values it picks back
 * into it.
 */
namespace BusinessLayer.Tables.Core.Property.ParseStrategies
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using MSILayer.ColumnDataTypes;

    /// <summary>
    /// App Deploy property parse strategy class
    /// </summary>
    internal class AppDeployPropertyParseStrategy : PropertyBase, IPropertyParseStrategy
    {
        /// <summary>
        /// Predefined property
        /// </summary>
        private static Dictionary<string, string> _predefinedProperties;

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public AppDeployPropertyParseStrategy()
        {
            _predefinedProperties = new Dictionary<string, string>
            {
                {"INSTALLLEVEL", "3"},
                {"ROOTDRIVE", "C:\\"},
                {"Manufacturer", ""},
                {"ProductName", ""},
                {"ProductVersion", ""},
                {"ProductCode", ""},
                {"UpgradeCode", ""},
            };
        }

        /// <summary>
        /// Table name
        /// </summary>
        public override string TableName
        {
            get { return "Property"; }
        }

        /// <summary>
        /// Parse the XDocument object
        /// </summary>
        /// <param name="document"></param>
        public void Parse(XDocument document)
        {
            if (document.Root == null)
                return;

            // This query is deferred: it runs again on each Count() and FirstOrDefault() call
            // inside the loop. It takes every descendant element of ProductInformation, and a
            // missing attribute makes .Value throw NullReferenceException only when the query is
            // enumerated.
            IEnumerable<ProductInformation> productInfo =
                document.Root.Elements("ProductInformation").Descendants().Select(
                    pi =>
                    new ProductInformation
                    {
                        ApplicationName = pi.Attribute("ApplicationName").Value,
                        Version = pi.Attribute("Version").Value,
                        CompanyName = pi.Attribute("CompanyName").Value,
                        ProductCode = pi.Attribute("ProductCode").Value,
                        UpgradeCode = pi.Attribute("UpgradeCode").Value
                    });

            // The loop uses an index and ElementAt instead of foreach because the switch writes
            // back into the same dictionary, which must not happen while a foreach enumerator over
            // it is live.
            for (int predefinedPropIndex = 0; predefinedPropIndex < _predefinedProperties.Count; predefinedPropIndex++)
            {
                var predefinedProp = _predefinedProperties.ElementAt(predefinedPropIndex);
                // ReSharper disable once InconsistentNaming
                string iprop = predefinedProp.Value;

                // With no product information, iprop keeps the default from the dictionary, for
                // example "3" for INSTALLLEVEL or an empty string for Manufacturer.
                if (productInfo.Count() > 0)
                {
                    ProductInformation productInfoItem = productInfo.FirstOrDefault();

                    switch (predefinedProp.Key)
                    {
                        case "Manufacturer":
                            _predefinedProperties["Manufacturer"] =
                                iprop = productInfoItem.CompanyName;
                            break;
                        case "ProductName":
                            _predefinedProperties["ProductName"] =
                                iprop = productInfoItem.ApplicationName.Replace("®", "_").Replace("@", "_");
                            break;
                        case "ProductVersion":
                            // ReSharper disable once InconsistentNaming
                            Match version = new Regex(@"\d{1,256}\.\d{1,256}.\d{1,256}.\d{1,256}|\d{1,256}\.\d{1,256}.\d{1,256}|\d{1,256}\.\d{1,256}")
                                    .Match(productInfoItem.Version);
                            _predefinedProperties["ProductVersion"] =
                                iprop = version.Success ? version.Value : "1.0.0.0";
                            break;
                        case "ProductCode":
                            _predefinedProperties["ProductCode"] =
                                iprop = productInfoItem.ProductCode;
                            break;
                        case "UpgradeCode":
                            _predefinedProperties["UpgradeCode"] =
                                iprop = productInfoItem.UpgradeCode;
                            break;
                    }
                }

                // The property name is wrapped in Identifier(key, false), and the record is stored
                // under its own Property value, so a repeated name reaches Add with the same key.
                var p = new PropertyRecord(new Identifier(predefinedProp.Key, false), iprop);
                Add(p.Property, p);
            }
        }
    }
}
