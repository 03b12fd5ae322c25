/*
 * Turns the open package's lookup maps, its tables and this machine's environment into suggestion
 * lists for editor cells. The two storages hold the helper and read helper.Msi each time they are
 * indexed, so they follow the maps that LookupMaps.Load replaces. Special lookups turn a column's
 * configured SpecialLookupType into key and info pairs, plain lookups gather the values of the
 * columns a column refers to, and OnFormattedValueChanged picks a special lookup from the
 * character typed after '['.
 */
namespace Tordadex.MsiEditor.Lookup
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Tordadex.MsiEditor.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;

    /// <summary>A suggestion: the text to insert and what it stands for.</summary>
    public class SpecialLookupCollectionItem
    {
        public SpecialLookupCollectionItem(string text, string infoField)
        {
            Text = text;
            InfoField = infoField;
        }

        public string Text { get; }

        public string InfoField { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>A line of a bit-field editor: a flag, or a separator between flag groups.</summary>
    public class MaskedAttributeCollectionItem : MsiXmlFlagItem
    {
        public string GroupName { get; set; }
    }

    /// <summary>The suggestions of special-lookup columns, by column or by kind.</summary>
    public class SpecialLookupStorage
    {
        private readonly LookupHelper helper;

        internal SpecialLookupStorage(LookupHelper helper)
        {
            this.helper = helper;
        }

        /// <summary>
        /// A column with no configuration, or with no special type, falls to SpecialLookupType.None
        /// and so yields an empty sequence.
        /// </summary>
        public IEnumerable<SpecialLookupCollectionItem> this[string tableName, string columnName] =>
            this[helper.Msi.LookupConfig?[tableName, columnName]?.SpecialLookupType ?? SpecialLookupType.None];

        public IEnumerable<SpecialLookupCollectionItem> this[SpecialLookupType type]
        {
            get
            {
                // Maps are read fresh on each call; before LookupMaps.Load has run they are null,
                // and Items turns each into an empty list.
                var maps = helper.Msi.LookupMaps;
                switch (type)
                {
                    case SpecialLookupType.Property:
                        return Items(maps.PropertyMap, p => p.Value);
                    case SpecialLookupType.Directory:
                        return Items(maps.DirectoryMap, d => d.FullTargetPath);
                    case SpecialLookupType.Component:
                        return Items(maps.ComponentMap, c => c.ComponentInfo);
                    case SpecialLookupType.Feature:
                        return Items(maps.FeatureMap, f => f.Title);
                    case SpecialLookupType.File:
                        return Items(maps.FileMap, f => f.FileTargetPath);
                    case SpecialLookupType.Icon:
                        // Icons carry no info text, so every Icon item has a null InfoField.
                        return Items(maps.IconMap, i => null);
                    case SpecialLookupType.CustomAction:
                        return Items(maps.CustomActionMap, c => c.Source);
                    case SpecialLookupType.Binary:
                        var binary = helper.Msi.Tables["Binary"];
                        // Binary has no lookup map, so its rows come straight from the table: a
                        // missing or removed table gives nothing, deleted rows are skipped, and
                        // items keep table order rather than the ordinal order Items uses.
                        return binary == null || binary.State == MsiTableState.Removed ? Enumerable.Empty<SpecialLookupCollectionItem>() : binary.Rows.Where(r => r.RowState != MsiRowState.Deleted).Select(r => new SpecialLookupCollectionItem(r.Key, null)).ToList();
                    case SpecialLookupType.EnvironmentVariable:
                        return helper.GetEnvironmentVariables();
                    default:
                        return Enumerable.Empty<SpecialLookupCollectionItem>();
                }
            }
        }

        private static IEnumerable<SpecialLookupCollectionItem> Items<TItem>(LookupMap<TItem> map, Func<TItem, string> info)
            where TItem : MapItem
        {
            // Sorts by key with the ordinal comparer, so "B" comes before "a"; ToList copies the
            // items at call time.
            return map == null
                ? Enumerable.Empty<SpecialLookupCollectionItem>()
                : map.Values.OrderBy(i => i.MapItemId, StringComparer.Ordinal).Select(i => new SpecialLookupCollectionItem(i.MapItemId, info(i))).ToList();
        }
    }

    /// <summary>The values a lookup column may take: those of the columns it refers to.</summary>
    public class LookupStorage
    {
        private readonly LookupHelper helper;

        internal LookupStorage(LookupHelper helper)
        {
            this.helper = helper;
        }

        /// <summary>
        /// Each referenced column adds its values, repeats across references collapse, and the
        /// result is sorted ordinally; a null column or one without references gives an empty list.
        /// Example: A.Id holding x, y and B.Id holding y, z give x, y, z.
        /// </summary>
        public IEnumerable<string> this[string tableName, ColumnConfiguration column] =>
            (column?.References ?? new List<ColumnReference>()).SelectMany(Values).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();

        private IEnumerable<string> Values(ColumnReference reference)
        {
            var table = helper.Msi.Tables[reference.Table];
            // A reference to a missing or removed table, or to a column the table lacks, adds
            // nothing; deleted rows are skipped and each cell becomes text through ToString.
            return table == null || table.State == MsiTableState.Removed || table.Columns[reference.Column] == null
                ? Enumerable.Empty<string>()
                : table.Rows.Where(r => r.RowState != MsiRowState.Deleted).Select(r => r[reference.Column].ToString());
        }
    }

    /// <summary>
    /// Suggestions for the editor's cells, from the lookups of the open package.
    /// </summary>
    public class LookupHelper
    {
        public LookupHelper(Msi msi)
        {
            Msi = msi;
            SpecialLookupStorage = new SpecialLookupStorage(this);
            LookupStorage = new LookupStorage(this);
        }

        public Msi Msi { get; }

        public SpecialLookupStorage SpecialLookupStorage { get; }

        public LookupStorage LookupStorage { get; }

        /// <summary>Flattens flag groups into the lines of a bit-field editor, a separator between two groups.</summary>
        public static IEnumerable<MaskedAttributeCollectionItem> GenerateMaskedAttributesCollection(IEnumerable<AttributeGroup> groups)
        {
            var items = new List<MaskedAttributeCollectionItem>();
            foreach (var group in groups)
            {
                // A separator goes before a group only once something has been added, so groups A
                // (two flags) and B (one flag) give A1, A2, separator B, B1; an empty first group
                // adds no separator for the next, while an empty later group leaves a separator
                // with nothing after it.
                if (items.Count > 0)
                {
                    items.Add(new MaskedAttributeCollectionItem { IsSeparator = true, GroupName = group.Name });
                }

                // Each flag is copied into a new item that also carries its group name; a flag
                // that is itself a separator stays one.
                items.AddRange(group.Flags.Select(f => new MaskedAttributeCollectionItem
                {
                    GroupName = group.Name,
                    FlagValue = f.FlagValue,
                    FlagDescription = f.FlagDescription,
                    ToolTip = f.ToolTip,
                    IsSeparator = f.IsSeparator,
                    IncompatibleFlags = f.IncompatibleFlags,
                    RequiredFlags = f.RequiredFlags,
                    InvisibleInCaseOfFlags = f.InvisibleInCaseOfFlags,
                    UncheckIfAbsentRequiredFlags = f.UncheckIfAbsentRequiredFlags
                }));
            }

            return items;
        }

        /// <summary>The environment variables of this machine ([%NAME] in formatted text).</summary>
        public IEnumerable<SpecialLookupCollectionItem> GetEnvironmentVariables()
        {
            // The environment dictionary has no order; a null value gives a null InfoField.
            return Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .Select(e => new SpecialLookupCollectionItem(e.Key.ToString(), e.Value?.ToString()))
                .ToList();
        }

        /// <summary>
        /// The suggestions for the key typed in formatted text: "[#" or "[!" files, "[$" components, "[%" environment variables,
        /// "[" alone properties and directories; null when the text is no key.
        /// </summary>
        public ObservableCollection<SpecialLookupCollectionItem> OnFormattedValueChanged(string currentKey)
        {
            // Null, empty, or text not starting with '[' is no formatted key, and the caller gets
            // null rather than an empty collection.
            if (string.IsNullOrEmpty(currentKey) || currentKey[0] != '[')
            {
                return null;
            }

            IEnumerable<SpecialLookupCollectionItem> items;
            // A lone "[" has no second character and takes the ' ' placeholder, which lands in the
            // default branch, as does any other character: "[IN" lists properties, then
            // directories.
            switch (currentKey.Length > 1 ? currentKey[1] : ' ')
            {
                case '#':
                case '!':
                    items = SpecialLookupStorage[SpecialLookupType.File];
                    break;
                case '$':
                    items = SpecialLookupStorage[SpecialLookupType.Component];
                    break;
                case '%':
                    // Sorted here with the default string comparison, unlike the ordinal sort of
                    // the map-based lookups.
                    items = GetEnvironmentVariables().OrderBy(i => i.Text);
                    break;
                default:
                    // Properties come first, then directories, each sorted on its own, so the
                    // joined list has no single overall order.
                    items = SpecialLookupStorage[SpecialLookupType.Property].Concat(SpecialLookupStorage[SpecialLookupType.Directory]);
                    break;
            }

            return new ObservableCollection<SpecialLookupCollectionItem>(items);
        }
    }
}
