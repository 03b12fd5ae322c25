namespace Tordadex.MsiEditor.Helpers.SoftValidation
{
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.Lookup;
    using Tordadex.MsiEditor.MsiDataModel;

    /// <summary>
    /// The soft (warning-level) checks of cell values, with the patterns and messages of the soft-validation XML:
    /// identifiers, DefaultDir values and foreign keys.
    /// </summary>
    public class SoftValidationConfig
    {
        private readonly LookupHelper lookupHelper;
        private readonly Rule identifier;
        private readonly Rule defaultDirName;
        private readonly Rule defaultDirShortName;
        private readonly string foreignKeyMessage;

        public SoftValidationConfig(string configXmlPath, LookupHelper lookupHelper)
        {
            this.lookupHelper = lookupHelper;
            var root = File.Exists(configXmlPath) ? XDocument.Load(configXmlPath).Root : new XElement("softValidation");
            identifier = new Rule(root.Element("identifier"), @"^[A-Za-z_][A-Za-z0-9_.]*$", "The value is not a valid identifier.");
            defaultDirName = new Rule(root.Element("defaultDirName"), @"^[^\\/:*?""<>|]+$", "The value is not a valid DefaultDir name.");
            defaultDirShortName = new Rule(root.Element("defaultDirShortName"), @"^[^\\/:*?""<>| +,;=\[\]]{1,8}(\.[^\\/:*?""<>| +,;=\[\]]{1,3})?$", "The short name is not a valid 8.3 name.");
            foreignKeyMessage = (string)root.Element("foreignKey")?.Attribute("message") ?? "The table {0} has no row {1}.";
        }

        /// <summary>Checks a value of a column by the column's rule; <paramref name="message"/> tells why it fails.</summary>
        public bool Validate(MsiTable table, MsiColumn column, string value, ValidationColumnType type, out string message, Msi msi)
        {
            message = string.Empty;
            switch (type)
            {
                case ValidationColumnType.Identifier:
                    return ValidateIdentifier(value, out message);
                case ValidationColumnType.DefaultDir:
                    return ValidateDefaultDirValue(value, out message);
                case ValidationColumnType.ForeignKey:
                case ValidationColumnType.ForeignKeyWithZeroAsNull:
                    if (string.IsNullOrEmpty(value) || value == MsiNull.Text || (type == ValidationColumnType.ForeignKeyWithZeroAsNull && value == "0"))
                    {
                        return true;
                    }

                    var package = msi ?? lookupHelper?.Msi;
                    var references = package?.LookupConfig?[table.TableName, column.ColumnName]?.References;
                    if (references == null || references.Any(r => package.Tables[r.Table]?.Rows.Any(row => row.RowState != MsiRowState.Deleted && row[r.Column].ToString() == value) == true))
                    {
                        return true;
                    }

                    message = string.Format(foreignKeyMessage, string.Join(", ", references.Select(r => r.Table)), value);
                    return false;
                default:
                    return true;
            }
        }

        public bool ValidateIdentifier(string value, out string message)
        {
            return identifier.Check(value ?? string.Empty, out message);
        }

        /// <summary>Checks "target[:source]", each "name" or "short|long"; "." and "SourceDir" stand for themselves.</summary>
        public bool ValidateDefaultDirValue(string value, out string message)
        {
            message = string.Empty;
            foreach (var part in (value ?? string.Empty).Split(':'))
            {
                var names = part.Split('|');
                if (names.Length > 2 || (names.Length == 2 && !defaultDirShortName.Check(names[0], out message)))
                {
                    message = string.IsNullOrEmpty(message) ? defaultDirName.Message : message;
                    return false;
                }

                if (!defaultDirName.Check(names[names.Length - 1], out message))
                {
                    return false;
                }
            }

            return true;
        }

        private sealed class Rule
        {
            private readonly Regex pattern;

            public Rule(XElement element, string defaultPattern, string defaultMessage)
            {
                pattern = new Regex((string)element?.Attribute("pattern") ?? defaultPattern, RegexOptions.CultureInvariant);
                Message = (string)element?.Attribute("message") ?? defaultMessage;
            }

            public string Message { get; }

            public bool Check(string value, out string message)
            {
                bool valid = pattern.IsMatch(value);
                message = valid ? string.Empty : Message;
                return valid;
            }
        }
    }

    /// <summary>
    /// Checks of custom action names and sources.
    /// </summary>
    public static class CustomActionHelper
    {
        public static bool ValidateActionName(string actionName, out string validationMessage, SoftValidationConfig config)
        {
            return config.ValidateIdentifier(actionName, out validationMessage);
        }

        /// <summary>A source is a key of another table (Binary, Directory, File) or a property: an identifier.</summary>
        public static bool ValidateActionSource(string actionSource, out string validationMessage, SoftValidationConfig config)
        {
            return config.ValidateIdentifier(actionSource, out validationMessage);
        }
    }
}
