/*
 * Builds a plain-text report of how two packages differ, one line per difference. Table names from
 * both packages are merged, each name is visited once, and a table found in only one package gives
 * a single line. For a table found in both, rows that are not deleted are matched by key, and each
 * matched pair is compared column by column. Rows left over on either side are reported as present
 * in one package only.
 */
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// The differences of two packages, table by table and row by row (rows matched by key): one line each.
    /// </summary>
    public static class MsiComparer
    {
        public static List<string> Compare(Msi first, Msi second)
        {
            var lines = new List<string>();
            // Union drops duplicate names, and OrderBy uses the default string comparer, so tables
            // are reported in culture-sensitive alphabetical order.
            foreach (var name in first.Tables.Select(t => t.TableName).Union(second.Tables.Select(t => t.TableName)).OrderBy(n => n))
            {
                var a = first.Tables[name];
                var b = second.Tables[name];
                if (a == null || b == null)
                {
                    lines.Add($"{name}: only in {(a == null ? "the second" : "the first")} package");
                    continue;
                }

                // ToDictionary throws if two live rows of the second table share a key.
                var rowsB = Live(b).ToDictionary(r => r.Key);
                foreach (var row in Live(a))
                {
                    if (!rowsB.TryGetValue(row.Key, out var other))
                    {
                        lines.Add($"{name} [{row.Key}]: only in the first package");
                        continue;
                    }

                    // Each matched key is removed, so after the loop the dictionary holds only the
                    // rows that have no partner in the first table.
                    rowsB.Remove(row.Key);
                    // Only columns of the first table that the second also has are compared, and
                    // binary columns are skipped. Columns that exist only in the second table are
                    // never looked at.
                    foreach (var column in a.Columns.Where(c => b.Columns[c.ColumnName] != null && !(c.DataType == typeof(MsiBinary))))
                    {
                        var x = row[column.ColumnName]?.ToString();
                        var y = other[column.ColumnName]?.ToString();
                        // Values are compared by their ToString text, so two nulls count as equal,
                        // while null and "" do not ("" is reported as "" / "").
                        if (x != y)
                            lines.Add($"{name} [{row.Key}] {column.ColumnName}: \"{x}\" / \"{y}\"");
                    }
                }

                lines.AddRange(rowsB.Keys.Select(k => $"{name} [{k}]: only in the second package"));
            }

            return lines;
        }

        /// <summary>
        /// A row marked deleted counts as absent, so deleting a row on one side shows up as "only
        /// in" the other package.
        /// </summary>
        private static IEnumerable<MsiRow> Live(MsiTable table) => table.Rows.Where(r => r.RowState != MsiRowState.Deleted);
    }
}
