namespace Tordadex.MsiEditor.ConfigurationXmlStructure
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Tordadex.MsiEditor.Constants.Enums;

    /// <summary>
    /// A flag of a bit-field column (Attributes …): its value, text, and how it goes with the other flags.
    /// </summary>
    public class MsiXmlFlagItem
    {
        public int FlagValue { get; set; }

        public string FlagDescription { get; set; }

        public string ToolTip { get; set; }

        /// <summary>Gets or sets whether the item only separates groups of flags.</summary>
        public bool IsSeparator { get; set; }

        /// <summary>Gets or sets the flags that are cleared when this one is set.</summary>
        public List<int> IncompatibleFlags { get; set; } = new List<int>();

        /// <summary>Gets or sets the flags of which one must be set with this one (the first is set when none is).</summary>
        public List<int> RequiredFlags { get; set; } = new List<int>();

        /// <summary>Gets or sets the flags that, set, hide this one.</summary>
        public List<int> InvisibleInCaseOfFlags { get; set; } = new List<int>();

        /// <summary>Gets or sets the flags cleared when this one changes and its required flags are absent.</summary>
        public List<int> UncheckIfAbsentRequiredFlags { get; set; } = new List<int>();
    }

    /// <summary>A value an enumerated column may take, with its text.</summary>
    public class MsiXmlColumnEnumValue
    {
        public string Value { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return $"{Value} - {Description}";
        }
    }

    /// <summary>A column of another table whose values a lookup column offers.</summary>
    public class ColumnReference
    {
        public string Table { get; set; }

        public string Column { get; set; }
    }

    /// <summary>A group of flags shown together.</summary>
    public class AttributeGroup
    {
        public string Name { get; set; }

        public List<MsiXmlFlagItem> Flags { get; set; } = new List<MsiXmlFlagItem>();
    }

    /// <summary>A folder the target machine has (ProgramFilesFolder …) and its path there.</summary>
    public class RootDirectory
    {
        public string DirecotryId { get; set; }

        public string TargetPath { get; set; }

        /// <summary>Gets or sets whether shortcuts go to this folder (Start menu, desktop …).</summary>
        public bool IsPrimaryShortcutFolder { get; set; }
    }

    /// <summary>How one column of one table is edited and checked.</summary>
    public class ColumnConfiguration
    {
        public string Table { get; set; }

        public string Column { get; set; }

        public MsiXmlColumnType ColumnType { get; set; }

        public SpecialLookupType SpecialLookupType { get; set; }

        public ValidationColumnType ValidationType { get; set; }

        /// <summary>Gets or sets whether the column's numbers are shown in hexadecimal too.</summary>
        public bool ShowHex { get; set; }

        /// <summary>Gets or sets the columns a Lookup/Regular column takes its values from (null when none).</summary>
        public List<ColumnReference> References { get; set; }

        /// <summary>Gets or sets the flag groups of a Masked/Attributes column (null when none).</summary>
        public List<AttributeGroup> AttributeGroups { get; set; }

        public List<MsiXmlColumnEnumValue> EnumValues { get; set; } = new List<MsiXmlColumnEnumValue>();
    }

    /// <summary>
    /// Templates\LookupConfiguration.xml: the column-type, flag and lookup descriptions and the root folders.
    /// </summary>
    public class LookupConfiguration
    {
        private readonly Dictionary<string, ColumnConfiguration> columns = new Dictionary<string, ColumnConfiguration>();

        /// <summary>Gets the configuration of the program folder (empty when the file is missing).</summary>
        public static LookupConfiguration Default { get; } = LoadDefault();

        public RootDirectory[] RootDirectories { get; private set; } = new RootDirectory[0];

        /// <summary>Gets the configuration of a column, or null when it has none.</summary>
        public ColumnConfiguration this[string table, string column]
        {
            get
            {
                ColumnConfiguration configuration;
                return columns.TryGetValue(table + "." + column, out configuration) ? configuration : null;
            }
        }

        public static LookupConfiguration Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var configuration = new LookupConfiguration
            {
                RootDirectories = root.Elements("rootDirectory").Select(e => new RootDirectory { DirecotryId = (string)e.Attribute("id"), TargetPath = (string)e.Attribute("path"), IsPrimaryShortcutFolder = (bool?)e.Attribute("shortcutFolder") ?? false }).ToArray()
            };
            foreach (var table in root.Elements("table"))
            {
                foreach (var column in table.Elements("column"))
                {
                    var item = new ColumnConfiguration
                    {
                        Table = (string)table.Attribute("name"),
                        Column = (string)column.Attribute("name"),
                        ColumnType = Parse((string)column.Attribute("type"), MsiXmlColumnType.Regular),
                        SpecialLookupType = Parse((string)column.Attribute("specialLookup"), SpecialLookupType.None),
                        ValidationType = Parse((string)column.Attribute("validation"), ValidationColumnType.None),
                        ShowHex = (bool?)column.Attribute("showHex") ?? false,
                        EnumValues = column.Elements("enum").Select(e => new MsiXmlColumnEnumValue { Value = (string)e.Attribute("value"), Description = (string)e.Attribute("description") }).ToList()
                    };
                    if (column.Elements("reference").Any())
                    {
                        item.References = column.Elements("reference").Select(e => new ColumnReference { Table = (string)e.Attribute("table"), Column = (string)e.Attribute("column") }).ToList();
                    }

                    if (column.Elements("group").Any())
                    {
                        item.AttributeGroups = column.Elements("group").Select(g => new AttributeGroup { Name = (string)g.Attribute("name"), Flags = g.Elements("flag").Select(Flag).ToList() }).ToList();
                    }

                    configuration.columns[item.Table + "." + item.Column] = item;
                }
            }

            return configuration;
        }

        private static MsiXmlFlagItem Flag(XElement flag)
        {
            return new MsiXmlFlagItem
            {
                FlagValue = (int?)flag.Attribute("value") ?? 0,
                FlagDescription = (string)flag.Attribute("description"),
                ToolTip = (string)flag.Attribute("toolTip"),
                IsSeparator = (bool?)flag.Attribute("separator") ?? false,
                IncompatibleFlags = Numbers(flag, "incompatible"),
                RequiredFlags = Numbers(flag, "required"),
                InvisibleInCaseOfFlags = Numbers(flag, "invisibleWith"),
                UncheckIfAbsentRequiredFlags = Numbers(flag, "uncheckIfAbsentRequired")
            };
        }

        private static List<int> Numbers(XElement element, string attribute)
        {
            return ((string)element.Attribute(attribute) ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }

        private static T Parse<T>(string text, T fallback)
            where T : struct
        {
            T value;
            return Enum.TryParse(text, out value) ? value : fallback;
        }

        private static LookupConfiguration LoadDefault()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "LookupConfiguration.xml");
            return File.Exists(path) ? Load(path) : new LookupConfiguration();
        }
    }
}
