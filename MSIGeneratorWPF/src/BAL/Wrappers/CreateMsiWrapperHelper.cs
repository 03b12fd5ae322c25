/*
 * Builds the default column-header filter definitions for a list of changed files and a list of
 * changed registry entries, and turns the current header settings into row predicates for an
 * include view and an exclude view. Each GetFilter method reads the header dictionary once, copies
 * the checked names, text filters and size threshold into locals, writes IsFilteredIncl or
 * IsFilteredExcl flags back onto the headers, and returns a closure that tests one item against
 * those copies. Because the closure only sees the copies, later edits to the headers have no
 * effect on a predicate already returned, so the matching method must be called again after each
 * change. The dictionaries passed in must hold every key the matching Create method adds, or the
 * indexer throws KeyNotFoundException.
 */
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Stateless helper; every member is static and each Create call returns new Header objects, so
    /// callers do not share filter state unless they share the returned dictionary.
    /// </summary>
    class CreateMsiWrapperHelper
    {
        /// <summary>
        /// Passed to each HeaderCheckBoxWrapper built for a header's Filters list, which the Incl
        /// predicates read.
        /// </summary>
        private const string OperationInclude = "Incl";
        /// <summary>
        /// Passed to each HeaderCheckBoxWrapper built for a header's FiltersExcl list, which the
        /// Excl predicates read.
        /// </summary>
        private const string OperationExclude = "Excl";

        /// <summary>
        /// Returns a new file-view header set keyed by State, Directory, File, Extension and Size.
        /// All three State boxes start checked in both lists, so the state test lets every Created,
        /// Modified, ModifiedVirtual or Deleted item through and IsFiltered starts false. Extension
        /// starts with empty lists; the file predicates keep only items whose extension is a
        /// checked name, so every item is rejected until names are added there. Directory, File and
        /// Size get no checkbox lists, and the predicates never read one for them.
        /// </summary>
        public static Dictionary<HeaderType, Header> CreateHeaders()
        {
            return new Dictionary<HeaderType, Header>()
            {
                { HeaderType.State, new Header()
                    {
                        HeaderType = HeaderType.State,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("Header_State"),
                        FilterDescription = "Show selected:",
                        IsTextFilter = false,
                        Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                        {
                            new HeaderCheckBoxWrapper(null, OperationInclude) { IsChecked = true, Name = "Created", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationInclude) { IsChecked = true, Name = "Modified", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationInclude) { IsChecked = true, Name = "Deleted", IsVisible = true, Count = null }
                        },
                        FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                        {
                            new HeaderCheckBoxWrapper(null, OperationExclude) { IsChecked = true, Name = "Created", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationExclude) { IsChecked = true, Name = "Modified", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationExclude) { IsChecked = true, Name = "Deleted", IsVisible = true, Count = null }
                        }
                    }
                },
                { HeaderType.Directory, new Header()
                    {
                        HeaderType = HeaderType.Directory,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("Header_Directory"),
                        FilterDescription = "Contains:",
                        IsTextFilter = true
                    }
                },
                { HeaderType.File, new Header()
                    {
                        HeaderType = HeaderType.File,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("Header_File"),
                        FilterDescription = "Contains:",
                        IsTextFilter = true
                    }
                },
                { HeaderType.Extension, new Header()
                    {
                        HeaderType = HeaderType.Extension,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("Header_Extension"),
                        FilterDescription = "Show selected:",
                        IsTextFilter = false,
                        Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                        FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                    }
                },
                { HeaderType.Size, new Header()
                    {
                        HeaderType = HeaderType.Size,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("Header_Size"),
                        FilterDescription = "More or less (>100 or <100)",
                        IsTextFilter = true,
                        IsNumeric = true
                    }
                },
            };
        }

        /// <summary>
        /// Returns a new registry-view header set keyed by State, Key, Value, Type, Name and
        /// OldValue, in the same shape as CreateHeaders. Type starts with empty checkbox lists, and
        /// the registry predicates keep only items whose RegType text is a checked name, so nothing
        /// passes until type names are added. There is no Size entry, which is why the registry
        /// predicates have no size test.
        /// </summary>
        public static Dictionary<HeaderType, Header> CreateHeadersRegistry()
        {
            return new Dictionary<HeaderType, Header>()
            {
                { HeaderType.State, new Header()
                    {
                        HeaderType = HeaderType.State,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("HeaderRegistry_State"),
                        FilterDescription = "Show selected:",
                        IsTextFilter = false,
                        Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                        {
                            new HeaderCheckBoxWrapper(null, OperationInclude) { IsChecked = true, Name = "Created", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationInclude) { IsChecked = true, Name = "Modified", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationInclude) { IsChecked = true, Name = "Deleted", IsVisible = true, Count = null }
                        },
                        FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>
                        {
                            new HeaderCheckBoxWrapper(null, OperationExclude) { IsChecked = true, Name = "Created", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationExclude) { IsChecked = true, Name = "Modified", IsVisible = true, Count = null },
                            new HeaderCheckBoxWrapper(null, OperationExclude) { IsChecked = true, Name = "Deleted", IsVisible = true, Count = null }
                        }
                    }
                },
                { HeaderType.Key, new Header()
                    {
                        HeaderType = HeaderType.Key,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("HeaderRegistry_Key"),
                        FilterDescription = "Contains:",
                        IsTextFilter = true
                    }
                },
                { HeaderType.Value, new Header()
                    {
                        HeaderType = HeaderType.Value,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("HeaderRegistry_Value"),
                        FilterDescription = "Contains:",
                        IsTextFilter = true
                    }
                },
                { HeaderType.Type, new Header()
                    {
                        HeaderType = HeaderType.Type,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("HeaderRegistry_Type"),
                        IsTextFilter = false,
                        FilterDescription = "Show selected:",
                        Filters = new DispatchedObservableCollection<HeaderCheckBoxWrapper>(),
                        FiltersExcl = new DispatchedObservableCollection<HeaderCheckBoxWrapper>()
                    }
                },
                { HeaderType.Name, new Header()
                    {
                        HeaderType = HeaderType.Name,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("HeaderRegistry_Name"),
                        FilterDescription = "Contains:",
                        IsTextFilter = true
                    }
                },
                { HeaderType.OldValue, new Header()
                    {
                        HeaderType = HeaderType.OldValue,
                        TextFilter = string.Empty,
                        TextFilterExcl = string.Empty,
                        HeaderText = Messages.GetText("HeaderRegistry_OldValue"),
                        FilterDescription = "Contains:",
                        IsTextFilter = true
                    }
                }
            };
        }

        /// <summary>
        /// Builds the exclude-view predicate for file rows from the FiltersExcl, TextFilterExcl and
        /// LessOrMoreExcl settings of the file headers. The flag updates below are a side effect on
        /// the passed headers and happen once per call, not per item.
        /// </summary>
        public static Predicate<object> GetFilterListViewFilesExcl(Dictionary<HeaderType, Header> headers)
        {
            // Checkbox names are matched case-sensitively, and one "Modified" box adds two states.
            // For example, with Modified and Deleted checked the list is Modified,
            // ModifiedVirtual, Deleted, and a Created item is then rejected.
            List<string> stateExcl = new List<string>();
            foreach (var el in headers[HeaderType.State].FiltersExcl)
            {
                if (el.IsChecked && el.Name.Equals("Modified"))
                {
                    stateExcl.Add(State.Modified.ToString());
                    stateExcl.Add(State.ModifiedVirtual.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Created"))
                {
                    stateExcl.Add(State.Created.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Deleted"))
                {
                    stateExcl.Add(State.Deleted.ToString());
                }
            }

            // Plain strings copied now; an empty or null value turns its column test off.
            string dirColumnExcl = headers[HeaderType.Directory].TextFilterExcl;
            string fileColumnExcl = headers[HeaderType.File].TextFilterExcl;
            // Checked extension names only; an unchecked box removes that extension from the
            // allowed set.
            var extensionColumnExcl = headers[HeaderType.Extension].FiltersExcl.Where(extens => extens.IsChecked).Select(extens => extens.Name).ToList();
            // -1 marks "no size filter" for both the flag and the predicate; a typed value of -1
            // is treated the same way.
            int sizeColumnExcl = -1;
            bool operationExcl = false;

            // Any failure leaves the size test off: a null LessOrMoreExcl throws on Equals, and an
            // empty, non-numeric or out-of-range text throws in int.Parse. operationExcl may
            // already be set when Parse fails, but it is only read when the size is not -1. Only
            // "<" makes the threshold a maximum; any other value makes it a minimum.
            try
            {
                operationExcl = headers[HeaderType.Size].LessOrMoreExcl.Equals("<");
                sizeColumnExcl = int.Parse(headers[HeaderType.Size].TextFilterExcl);
            }
            catch
            {
                sizeColumnExcl = -1;
            }

            // A checkbox header counts as filtered when any box is unchecked; a text header counts
            // as filtered when its text is non-empty.
            headers[HeaderType.State].IsFilteredExcl = headers[HeaderType.State].FiltersExcl.Any(el => el.IsChecked == false);
            headers[HeaderType.Directory].IsFilteredExcl = !string.IsNullOrEmpty(dirColumnExcl);
            headers[HeaderType.File].IsFilteredExcl = !string.IsNullOrEmpty(fileColumnExcl);
            headers[HeaderType.Extension].IsFilteredExcl = headers[HeaderType.Extension].FiltersExcl.Any(el => el.IsChecked == false);
            // Follows the parse outcome, so an unparsable entry shows as unfiltered even though
            // the user typed something.
            headers[HeaderType.Size].IsFilteredExcl = sizeColumnExcl != -1;

            // Each check returns false on the first mismatch, so an item passes only if it meets
            // every active filter. The cast throws InvalidCastException for any object that is not
            // a TreeViewItemShortNew.
            return o =>
            {
                var item = (TreeViewItemShortNew)o;
                // The item's own exclude-view visibility is checked before any column.
                if (item.IsVisibleExcl == false) return false;
                // Case-insensitive substring match on the parent path; for example "bin" matches
                // "C:\App\Bin\x64".
                if (!string.IsNullOrEmpty(dirColumnExcl) && item.ParentFullPath.IndexOf(dirColumnExcl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                // Same substring rule on the item name.
                if (!string.IsNullOrEmpty(fileColumnExcl) && item.Name.IndexOf(fileColumnExcl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                // Exact, case-sensitive string comparison against the checked extension names;
                // unlike the text columns, this test always applies, even when every box is
                // checked.
                if (!extensionColumnExcl.Contains(item.FileExtension)) return false;
                // The state enum text must be one of the names built above, so an unchecked state
                // removes all of its items.
                if (!stateExcl.Contains(item.State.ToString())) return false;
                // Items exactly at the threshold pass in both modes. For example, with "<" and 100
                // an item of 150 is rejected; with any other operator and 100 an item of 50 is
                // rejected.
                if (sizeColumnExcl != -1)
                {
                    if (operationExcl && item.FileSize > sizeColumnExcl)
                    {
                        return false;
                    }
                    else if (!operationExcl && item.FileSize < sizeColumnExcl)
                    {
                        return false;
                    }
                }
                return true;
            };
        }

        /// <summary>
        /// Include-view counterpart of GetFilterListViewFilesExcl, with the same steps and rules,
        /// but it reads Filters, TextFilter and LessOrMoreIncl, sets IsFilteredIncl, and tests
        /// item.IsVisibleIncl.
        /// </summary>
        public static Predicate<object> GetFilterListViewFilesIncl(Dictionary<HeaderType, Header> headers)
        {
            // "Modified" again expands to both Modified and ModifiedVirtual.
            List<string> stateIncl = new List<string>();
            foreach (var el in headers[HeaderType.State].Filters)
            {
                if (el.IsChecked && el.Name.Equals("Modified"))
                {
                    stateIncl.Add(State.Modified.ToString());
                    stateIncl.Add(State.ModifiedVirtual.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Created"))
                {
                    stateIncl.Add(State.Created.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Deleted"))
                {
                    stateIncl.Add(State.Deleted.ToString());
                }
            }

            string dirColumnIncl = headers[HeaderType.Directory].TextFilter;
            string fileColumnIncl = headers[HeaderType.File].TextFilter;
            var extensionColumnIncl = headers[HeaderType.Extension].Filters.Where(extens => extens.IsChecked).Select(extens => extens.Name).ToList();
            int sizeColumnIncl = -1;
            bool operationIncl = false;

            // Same fallback as the exclude view: a null operator or an unparsable, empty or
            // overflowing number leaves sizeColumnIncl at -1 and the size test off.
            try
            {
                operationIncl = headers[HeaderType.Size].LessOrMoreIncl.Equals("<");
                sizeColumnIncl = int.Parse(headers[HeaderType.Size].TextFilter);
            }
            catch
            {
                sizeColumnIncl = -1;
            }

            // Flags are written onto the shared header objects at build time, before any item is
            // tested.
            headers[HeaderType.State].IsFilteredIncl = headers[HeaderType.State].Filters.Any(el => el.IsChecked == false);
            headers[HeaderType.Directory].IsFilteredIncl = !string.IsNullOrEmpty(dirColumnIncl);
            headers[HeaderType.File].IsFilteredIncl = !string.IsNullOrEmpty(fileColumnIncl);
            headers[HeaderType.Extension].IsFilteredIncl = headers[HeaderType.Extension].Filters.Any(el => el.IsChecked == false);
            headers[HeaderType.Size].IsFilteredIncl = sizeColumnIncl != -1;

            // Checks run in the same order as the exclude predicate, and only the include-side
            // values and visibility are used.
            return o =>
            {
                var item = (TreeViewItemShortNew)o;
                if (item.IsVisibleIncl == false) return false;
                if (!string.IsNullOrEmpty(dirColumnIncl) && item.ParentFullPath.IndexOf(dirColumnIncl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                if (!string.IsNullOrEmpty(fileColumnIncl) && item.Name.IndexOf(fileColumnIncl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                // Empty Extension Filters rejects every item, as in the exclude view.
                if (!extensionColumnIncl.Contains(item.FileExtension)) return false;
                if (!stateIncl.Contains(item.State.ToString())) return false;
                // Boundary values pass: "<" keeps sizes up to the threshold, and any other
                // operator keeps sizes from the threshold up.
                if (sizeColumnIncl != -1)
                {
                    if (operationIncl && item.FileSize > sizeColumnIncl)
                    {
                        return false;
                    }
                    else if (!operationIncl && item.FileSize < sizeColumnIncl)
                    {
                        return false;
                    }
                }
                return true;
            };
        }

        /// <summary>
        /// Builds the exclude-view predicate for registry rows. It works like the file version but
        /// has no size filter, uses substring tests on four text columns, and uses the Type
        /// checkboxes in place of extensions.
        /// </summary>
        public static Predicate<object> GetFilterListViewRegistryExcl(Dictionary<HeaderType, Header> headersRegistry)
        {
            // Same state expansion as the file filters, read from the registry State header.
            List<string> stateExcl = new List<string>();
            foreach (var el in headersRegistry[HeaderType.State].FiltersExcl)
            {
                if (el.IsChecked && el.Name.Equals("Modified"))
                {
                    stateExcl.Add(State.Modified.ToString());
                    stateExcl.Add(State.ModifiedVirtual.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Created"))
                {
                    stateExcl.Add(State.Created.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Deleted"))
                {
                    stateExcl.Add(State.Deleted.ToString());
                }
            }

            string keyColumnExcl = headersRegistry[HeaderType.Key].TextFilterExcl;
            string nameColumnExcl = headersRegistry[HeaderType.Name].TextFilterExcl;
            // Checked type names, later compared with the item's RegType text.
            var typeColumnExcl = headersRegistry[HeaderType.Type].FiltersExcl.Where(type => type.IsChecked).Select(type => type.Name).ToList();
            string valueColumnExcl = headersRegistry[HeaderType.Value].TextFilterExcl;
            string oldValueColumnExcl = headersRegistry[HeaderType.OldValue].TextFilterExcl;

            // Key, Name, Value and OldValue are flagged by non-empty text; State and Type are
            // flagged by any unchecked box.
            headersRegistry[HeaderType.State].IsFilteredExcl = headersRegistry[HeaderType.State].FiltersExcl.Any(el => el.IsChecked == false);
            headersRegistry[HeaderType.Key].IsFilteredExcl = !string.IsNullOrEmpty(keyColumnExcl);
            headersRegistry[HeaderType.Name].IsFilteredExcl = !string.IsNullOrEmpty(nameColumnExcl);
            headersRegistry[HeaderType.Type].IsFilteredExcl = headersRegistry[HeaderType.Type].FiltersExcl.Any(el => el.IsChecked == false);
            headersRegistry[HeaderType.Value].IsFilteredExcl = !string.IsNullOrEmpty(valueColumnExcl);
            headersRegistry[HeaderType.OldValue].IsFilteredExcl = !string.IsNullOrEmpty(oldValueColumnExcl);

            // All text tests are case-insensitive substring matches and are skipped when their
            // filter text is empty; the type and state tests always apply.
            return o =>
            {
                var item = (TreeViewItemShortNew)o;
                if (item.IsVisibleExcl == false) return false;
                if (!string.IsNullOrEmpty(keyColumnExcl) && item.Key.IndexOf(keyColumnExcl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                if (!string.IsNullOrEmpty(nameColumnExcl) && item.Name.IndexOf(nameColumnExcl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                // The RegType text must equal a checked Type name exactly, so an empty Type list
                // rejects every row.
                if (!typeColumnExcl.Contains(item.RegType.ToString())) return false;
                if (!stateExcl.Contains(item.State.ToString())) return false;
                // Value and OldValue are checked last, after the cheaper list lookups.
                if (!string.IsNullOrEmpty(valueColumnExcl) && item.RegValue.IndexOf(valueColumnExcl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                if (!string.IsNullOrEmpty(oldValueColumnExcl) && item.RegOldValue.IndexOf(oldValueColumnExcl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                return true;
            };
        }

        /// <summary>
        /// Include-view counterpart of GetFilterListViewRegistryExcl, reading Filters and
        /// TextFilter, setting IsFilteredIncl, and testing item.IsVisibleIncl.
        /// </summary>
        public static Predicate<object> GetFilterListViewRegistryIncl(Dictionary<HeaderType, Header> headersRegistry)
        {
            List<string> stateIncl = new List<string>();
            foreach (var el in headersRegistry[HeaderType.State].Filters)
            {
                if (el.IsChecked && el.Name.Equals("Modified"))
                {
                    stateIncl.Add(State.Modified.ToString());
                    stateIncl.Add(State.ModifiedVirtual.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Created"))
                {
                    stateIncl.Add(State.Created.ToString());
                }
                if (el.IsChecked && el.Name.Equals("Deleted"))
                {
                    stateIncl.Add(State.Deleted.ToString());
                }
            }

            // Text filters copied at call time; later edits in the headers need a new predicate.
            string keyColumnIncl = headersRegistry[HeaderType.Key].TextFilter;
            string nameColumnIncl = headersRegistry[HeaderType.Name].TextFilter;
            var typeColumnIncl = headersRegistry[HeaderType.Type].Filters.Where(type => type.IsChecked).Select(type => type.Name).ToList();
            string valueColumnIncl = headersRegistry[HeaderType.Value].TextFilter;
            string oldValueColumnIncl = headersRegistry[HeaderType.OldValue].TextFilter;

            headersRegistry[HeaderType.State].IsFilteredIncl = headersRegistry[HeaderType.State].Filters.Any(el => el.IsChecked == false);
            headersRegistry[HeaderType.Key].IsFilteredIncl = !string.IsNullOrEmpty(keyColumnIncl);
            headersRegistry[HeaderType.Name].IsFilteredIncl = !string.IsNullOrEmpty(nameColumnIncl);
            headersRegistry[HeaderType.Type].IsFilteredIncl = headersRegistry[HeaderType.Type].Filters.Any(el => el.IsChecked == false);
            headersRegistry[HeaderType.Value].IsFilteredIncl = !string.IsNullOrEmpty(valueColumnIncl);
            headersRegistry[HeaderType.OldValue].IsFilteredIncl = !string.IsNullOrEmpty(oldValueColumnIncl);

            // Each active column must match for the row to be kept; the first mismatch returns
            // false.
            return o =>
            {
                var item = (TreeViewItemShortNew)o;
                if (item.IsVisibleIncl == false) return false;
                if (!string.IsNullOrEmpty(keyColumnIncl) && item.Key.IndexOf(keyColumnIncl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                if (!string.IsNullOrEmpty(nameColumnIncl) && item.Name.IndexOf(nameColumnIncl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                // Exact match against checked Type names, as in the exclude view.
                if (!typeColumnIncl.Contains(item.RegType.ToString())) return false;
                if (!stateIncl.Contains(item.State.ToString())) return false;
                if (!string.IsNullOrEmpty(valueColumnIncl) && item.RegValue.IndexOf(valueColumnIncl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                if (!string.IsNullOrEmpty(oldValueColumnIncl) && item.RegOldValue.IndexOf(oldValueColumnIncl, StringComparison.OrdinalIgnoreCase) == -1) return false;
                return true;
            };
        }
    }
}
