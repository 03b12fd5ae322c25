/*
 * Copies a fixed list of registry values from a key into a ProductInfoObject by reflection. Each
 * name in propList that the key holds is read as a string, converted to the type of the property
 * with the same name, and assigned. Names the key lacks, and names with no matching property,
 * leave that property at its default.
 */
using System;
using System.Reflection;
using BusinessLayer.Snapshots.Snapshots.Helpers;
using Microsoft.Win32;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    public class ProductInfoDataAccess : IProductInfoDataAccess
    {
        private readonly string[] propList = {"DisplayName", "Publisher", "DisplayVersion", "Language", "Version", "VersionMajor", "VersionMinor", "Comments"};

        public ProductInfoObject GetProductInfo(RegistryKey fndKey)
        {
            ProductInfoObject result = new ProductInfoObject();

            string[] names = fndKey.GetValueNames();
            foreach (string propName in propList)
            {
                if (Array.Exists(names, element => element == propName))
                {
                    string val = ShortcutHelper.GetStringRegistryValue(fndKey, propName);
                    PropertyInfo property = result.GetType().GetProperty(propName);

                    if (property != null)
                    {
                        // Nullable types are unwrapped before conversion, so for an int? property
                        // the text "5" becomes the int 5. Text that cannot be converted makes
                        // Convert.ChangeType throw.
                        Type type = IsNullableType(property.PropertyType) ? Nullable.GetUnderlyingType(property.PropertyType) : property.PropertyType;
                        property.SetValue(result, Convert.ChangeType(val, type), null);
                    }
                }
            }

            return result;
        }

        private static bool IsNullableType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }
    }
}
