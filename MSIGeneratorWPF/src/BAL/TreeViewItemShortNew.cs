/*
 * Wraps each node of a diff tree (directories, files, registry keys and values) as a bindable
 * tree-view item, and builds the whole child hierarchy recursively in the constructor. Most data
 * properties read straight from DiffFileNode, so name, state, inclusion and expansion live on the
 * node and not on the wrapper. Flag setters raise PropertyChanged only on a real change.
 * IsVisibleIncl, IsIncluded, IsVisibleExcl and IsExpanded push true up to Parent, while IsChecked
 * pushes down to Children. BuildLookups finds keys under CLSID, AppID, Interface and TypeLib paths
 * by their GUID, gathers linked names and server paths from them and from a caller-supplied item
 * set into Lookup records, and shares that list with every descendant; TreeViewItemShortNewVisible
 * recomputes visibility from state filters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using MSIGeneratorWPF.Converters;
using VALVINEX.Common.Configuration;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// Instances form a tree linked both ways: Parent points up and Children is filled once, during
    /// construction. DiffFileNode must be non-null, because nearly every property dereferences it.
    /// </summary>
    public class TreeViewItemShortNew : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Static, so it is compiled once and shared by all items. IsLookUp runs it against
        /// FullPath without anchors, so the first brace-wrapped GUID anywhere in the path matches,
        /// including paths of keys nested below a GUID key.
        /// </summary>
        private static readonly Regex rxIsGUID = new Regex(
            ValidGuid,
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Backing fields for view-only state kept on the wrapper. Inclusion and expansion are
        /// stored on DiffFileNode instead, so they survive if the wrapper tree is rebuilt from the
        /// same nodes.
        /// </summary>
        private bool isChecked;
        private bool isSelected;
        private bool isVisibleIncl;
        private bool isVisibleExcl;
        private bool isSelectedBranch;
        private bool isFiltered;
        #endregion

        #region Enums
        /// <summary>
        /// Kinds of registration links that BuildLookups records. SubLookup.SubType holds these as
        /// strings through ToString, except TypeLib sub-entries, which store the registry key name
        /// instead.
        /// </summary>
        public enum LookupType
        {
            AppID,
            ProgID,
            CLSID,
            Interface,
            InprocServer,
            LocalServer,
            TypeLib,
            LocalService
        }

        #endregion

        #region Custom class

        /// <summary>
        /// One detail line under a Lookup, such as a server path or a ProgID. SubLookupItem is null
        /// when the detail comes from a key with no wrapper at hand.
        /// </summary>
        public class SubLookup
        {
            public string SubType { get; set; }
            public string SubText { get; set; }
            public TreeViewItemShortNew SubLookupItem { get; set; }
        }

        /// <summary>
        /// The constructor creates SubLookups, so builders can call Add without a null check.
        /// LookupItem is null when the lookup describes the item that owns the list.
        /// </summary>
        public class Lookup
        {
            public Lookup()
            {
                SubLookups = new List<SubLookup>();
            }

            public List<SubLookup> SubLookups { get; set; }
            public LookupType Type { get; set; }
            public TreeViewItemShortNew LookupItem { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Exactly 8-4-4-4-12 hex digits of either case, enclosed in braces; {8,8} means exactly
        /// eight. A bare GUID without braces does not match, e.g.
        /// {12345678-ABCD-ef01-2345-6789ABCDEF01} matches but 12345678-ABCD-ef01-2345-6789ABCDEF01
        /// does not.
        /// </summary>
        private const string ValidGuid =
@"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsFiltered
        {
            get { return isFiltered; }
            set
            {
                if (value != isFiltered)
                {
                    isFiltered = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsFiltered"));
                }
            }
        }

        /// <summary>
        /// Read through to the node. This wrapper never raises a change notification for it.
        /// </summary>
        public State State
        {
            get { return DiffFileNode.State; }
        }

        public List<Lookup> Lookups { get; set; }

        /// <summary>
        /// For registry values, shows the name, a separator and the data text formatted by
        /// RegistryValueTextConverter. The converter is called like a multi-value converter with
        /// [text, type] and null target type, parameter and culture. Modified and ModifiedAdded
        /// values show old and new data joined by an arrow, e.g. a value Path changed from a to b
        /// shows as Path ⋮⋮ a ➔ b, with each side as the converter formats it. Every other node
        /// type shows Name.
        /// </summary>
        public string DisplayNameInTree
        {
            get
            {
                if (DiffFileNode.ItemType == TNode.NodeType.TRegValue)
                {
                    var regValue = DiffFileNode as TRegValue;
                    // ItemType claims a registry value but the cast failed; Name is used as the
                    // fallback.
                    if (regValue == null)
                    {
                        return Name;
                    }

                    var converter = new RegistryValueTextConverter();
                    if (regValue.State == State.Modified || regValue.State == State.ModifiedAdded)
                    {
                        return string.Concat(
                            regValue.Name,
                            " ⋮⋮ ",
                            converter.Convert(new object[] { regValue.OldText, regValue.RegType }, null, null, null),
                            " ➔ ",
                            converter.Convert(new object[] { regValue.Text, regValue.RegType }, null, null, null));
                    }

                    return string.Concat(
                        regValue.Name,
                        " ⋮⋮ ",
                        converter.Convert(new object[] { regValue.Text, regValue.RegType }, null, null, null));
                }

                return Name;
            }
        }

        /// <summary>
        /// Returns 0 for directories, registry nodes, and for a file node whose cast fails, so
        /// callers can read it on any item.
        /// </summary>
        public long FileSize
        {
            get
            {
                if (DiffFileNode.ItemType == TNode.NodeType.TFile)
                {
                    var file = DiffFileNode as TFile;
                    if (file != null)
                    {
                        return file.Size;
                    }
                }

                return 0L;
            }
        }

        public string FileExtension
        {
            get
            {
                // LastIndexOf gives -1 when there is no dot, and adding 1 turns that into 0, which
                // the check below treats as no extension. setup.tar.gz gives gz, README gives
                // empty, .hidden gives hidden, and a trailing dot as in file. gives empty, because
                // Substring at the length returns an empty string.
                var extensionStart = Name.LastIndexOf('.') + 1;
                if (extensionStart <= 0)
                {
                    return string.Empty;
                }

                return Name.Substring(extensionStart);
            }
        }

        public string Name
        {
            get { return DiffFileNode.Name; }
        }

        /// <summary>
        /// Empty for a root item, which has no Parent.
        /// </summary>
        public string ParentFullPath
        {
            get
            {
                if (Parent == null)
                {
                    return string.Empty;
                }

                return Parent.DiffFileNode.FullPath;
            }
        }

        /// <summary>
        /// This getter has a side effect: it stores the matched GUID, upper-cased, in Guid, or
        /// empty on no match. BuildLookups reads IsLookUp first and relies on Guid being set by
        /// that read. Guid stays null until this getter runs once.
        /// </summary>
        public bool IsLookUp
        {
            get
            {
                var match = rxIsGUID.Match(DiffFileNode.FullPath);
                if (match.Success)
                {
                    Guid = match.Value.ToUpperInvariant();
                    return true;
                }

                Guid = string.Empty;
                return false;
            }
        }

        public string Guid { get; set; }

        public string LookUpClsID { get; set; }

        /// <summary>
        /// Registry keys give their own short path, and registry values give the short path of the
        /// key that holds them. FillChildTreeView creates values as children of their key's item,
        /// so Parent is that key. Other nodes, or failed casts, fall back to FullPath.
        /// </summary>
        public string Key
        {
            get
            {
                TRegKey regKey = null;
                if (DiffFileNode.ItemType == TNode.NodeType.TRegKey)
                {
                    regKey = DiffFileNode as TRegKey;
                }

                if (DiffFileNode.ItemType == TNode.NodeType.TRegValue)
                {
                    regKey = Parent.DiffFileNode as TRegKey;
                }

                if (regKey == null)
                {
                    return DiffFileNode.FullPath;
                }

                return regKey.GetShortPath();
            }
        }

        public string RegValue
        {
            get
            {
                if (DiffFileNode.ItemType == TNode.NodeType.TRegValue)
                {
                    var regValue = DiffFileNode as TRegValue;
                    if (regValue != null)
                    {
                        return regValue.Text;
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns old data only for Modified and ModifiedAdded values; in any other state it is
        /// empty, even if OldText holds something.
        /// </summary>
        public string RegOldValue
        {
            get
            {
                if (DiffFileNode.ItemType == TNode.NodeType.TRegValue)
                {
                    var regValue = DiffFileNode as TRegValue;
                    if (regValue != null && (regValue.State == State.Modified || regValue.State == State.ModifiedAdded))
                    {
                        return regValue.OldText;
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Non-value nodes get the enum's default member, so this property is meaningful only when
        /// ItemType is TRegValue.
        /// </summary>
        public RegistryDataType RegType
        {
            get
            {
                if (DiffFileNode.ItemType == TNode.NodeType.TRegValue)
                {
                    var regValue = DiffFileNode as TRegValue;
                    if (regValue != null)
                    {
                        return regValue.RegType;
                    }
                }

                return default(RegistryDataType);
            }
        }

        /// <summary>
        /// Setting true walks the whole ancestor chain and makes every ancestor visible. The walk
        /// runs even when this item was already true, which repairs any ancestor that was hidden.
        /// Setting false leaves ancestors untouched.
        /// </summary>
        public bool IsVisibleIncl
        {
            get { return isVisibleIncl; }
            set
            {
                if (isVisibleIncl != value)
                {
                    isVisibleIncl = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsVisibleIncl"));
                }

                if (value && Parent != null)
                {
                    Parent.IsVisibleIncl = true;
                }
            }
        }

        /// <summary>
        /// Stored on the node. Turning inclusion off removes the permissions recorded for this
        /// node's type and path on the CreateMSI permissions tab. Turning it on includes every
        /// ancestor. Nothing cascades down here; SetInclOrExclForChild does that.
        /// </summary>
        public bool IsIncluded
        {
            get { return DiffFileNode.IsIncluded; }
            set
            {
                if (value != DiffFileNode.IsIncluded)
                {
                    DiffFileNode.IsIncluded = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsIncluded"));
                    if (!value)
                    {
                        // The as-cast yields null when the pool holds no CreateMSI wrapper or one
                        // of another type. The early return then skips only the permission
                        // cleanup, because the upward walk below applies only to true.
                        var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                        if (createMsiWrapper == null)
                        {
                            return;
                        }

                        createMsiWrapper.PermissionsTabWrapper.UncheckPermissions(DiffFileNode.ItemType, DiffFileNode.FullPath);
                    }
                }

                if (value && Parent != null)
                {
                    Parent.IsIncluded = true;
                }
            }
        }

        /// <summary>
        /// True propagates up like IsVisibleIncl. False makes the parent recompute its flag from
        /// its children; the field is updated first, so this item already counts as hidden in that
        /// check. A parent that turns false then recomputes its own parent in the same way, further
        /// up the chain.
        /// </summary>
        public bool IsVisibleExcl
        {
            get { return isVisibleExcl; }
            set
            {
                if (isVisibleExcl != value)
                {
                    isVisibleExcl = value;
                    if (!value && Parent != null)
                    {
                        Parent.IsVisibleExcl = ExistVisibleExclItemInParent();
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs("IsVisibleExcl"));
                }

                if (value && Parent != null)
                {
                    Parent.IsVisibleExcl = true;
                }
            }
        }

        /// <summary>
        /// Checking cascades down to every descendant and is mirrored onto the node; ancestors are
        /// not touched. Each child's setter recurses on its own, and SetCheckedStatusToChild also
        /// recurses, so deeper items are reached more than once. Repeat visits stop at the equality
        /// check without raising events.
        /// </summary>
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    SetCheckedStatusToChild(value);
                    DiffFileNode.IsChecked = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
                }
            }
        }

        /// <summary>
        /// Assigned only in FillChildTreeView. Directories and registry keys always get a
        /// collection, possibly empty; files and values keep null, so null marks a leaf type.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItemShortNew> Children { get; private set; }

        /// <summary>
        /// Builds a new snapshot collection of the direct file and value children on each read.
        /// Later changes to Children are not reflected in a snapshot already handed out. Returns
        /// null for leaf items.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItemShortNew> ChildrenLeaves
        {
            get
            {
                if (Children != null)
                {
                    return new DispatchedObservableCollection<TreeViewItemShortNew>(
                        Children.Where(item => item.DiffFileNode.ItemType == TNode.NodeType.TFile ||
                                               item.DiffFileNode.ItemType == TNode.NodeType.TRegValue));
                }

                return null;
            }
        }

        public bool IsSelectedBranch
        {
            get { return isSelectedBranch; }
            set
            {
                if (isSelectedBranch != value)
                {
                    isSelectedBranch = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsSelectedBranch"));
                }
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }

        /// <summary>
        /// Expanding first expands every ancestor, so the path to this item is open before its own
        /// notification fires. Collapsing does not affect ancestors.
        /// </summary>
        public bool IsExpanded
        {
            get { return DiffFileNode.IsExpanded; }
            set
            {
                if (value && Parent != null)
                {
                    Parent.IsExpanded = true;
                }

                if (DiffFileNode.IsExpanded != value)
                {
                    DiffFileNode.IsExpanded = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                }
            }
        }

        /// <summary>
        /// Replacing the node after construction does not rebuild Children.
        /// </summary>
        public TNode DiffFileNode { get; set; }

        public TreeViewItemShortNew Parent { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Lookups is created before FillChildTreeView, which builds the whole subtree recursively
        /// through this same constructor. The files filter reaches subdirectories, so it applies to
        /// files at every directory depth. Directories are never filtered out, so a directory whose
        /// files all fail the filter still appears, with no file children. Registry children ignore
        /// the filter.
        /// </summary>
        public TreeViewItemShortNew(TNode node, TreeViewItemShortNew parentItem, Predicate<TFile> filesFilter = null)
        {
            this.Lookups = new List<Lookup>();
            this.Parent = parentItem;
            this.DiffFileNode = node;
            FillChildTreeView(filesFilter);
        }

        #endregion

        #region Methods

        /// <summary>
        /// items is the flat set searched for related entries, such as AppID values and
        /// ProxyStubClsid32 values, so it should include every item of the registry tree. mainLoop
        /// becomes false when this node matches one of the four categories. Recursion then stops,
        /// and the descendants get this node's list through SetLookupForChild instead. A node whose
        /// path holds a GUID but matches no category still recurses.
        /// </summary>
        public void BuildLookups(IEnumerable<TreeViewItemShortNew> items, bool recursive = true)
        {
            var mainLoop = true;

            if (IsLookUp)
            {
                // Upper-casing the path lets it match Guid, which IsLookUp already upper-cased.
                // Categories are found by suffix, so a path ending in CLSID\{GUID} matches here
                // but the path of its InprocServer32 subkey does not, and that subkey is left to
                // the recursion.
                var nodeFullName = DiffFileNode.FullPath.ToUpperInvariant();

                #region CLSID
                if (nodeFullName.EndsWith("CLSID\\" + Guid))
                {
                    // The lookup for the class itself, filled while scanning the children. It is
                    // added only after the scan, so any AppID lookups found during the scan come
                    // earlier in the list.
                    Lookup lookUp = new Lookup
                    {
                        Type = LookupType.CLSID,
                        Text = "no name",
                        LookupItem = null
                    };

                    mainLoop = false;

                    foreach (var child in Children)
                    {
                        var regValue = child.DiffFileNode as TRegValue;

                        // The unnamed default value supplies the class display name. If no default
                        // value exists, the name stays "no name".
                        if (regValue != null && regValue.Name.Equals(string.Empty))
                        {
                            lookUp.Text = regValue.Text;
                        }
                        if (regValue != null && regValue.Name.ToUpperInvariant().Equals("APPID"))
                        {
                            // Finds items whose upper-cased path ends with AppID\<value text>\.
                            // Each match is then treated as a registry value, and its ParentKey is
                            // read for the AppID name and LocalService entries.
                            var nodesForSetLookup = items.Where(el => el.DiffFileNode.FullPath.ToUpperInvariant().EndsWith("APPID\\" + regValue.Text?.ToUpperInvariant() + "\\"));
                            foreach (var appIdItem in nodesForSetLookup)
                            {
                                var newAppIdLookup = new Lookup
                                {
                                    Type = LookupType.AppID,
                                    Text = "no name",
                                    LookupItem = appIdItem
                                };

                                var parentKey = (appIdItem.DiffFileNode as TRegValue).ParentKey;
                                if (parentKey != null)
                                {
                                    foreach (var value in parentKey.Values)
                                    {
                                        if (value.Name.Equals(string.Empty))
                                        {
                                            newAppIdLookup.Text = value.Text;
                                        }

                                        // Each LocalService value on the AppID key becomes a
                                        // sub-entry with no item, since the key has no wrapper
                                        // here.
                                        if (value.Name.ToUpperInvariant().Equals("LOCALSERVICE"))
                                        {
                                            newAppIdLookup.SubLookups.Add(new SubLookup
                                            {
                                                SubLookupItem = null,
                                                SubType = LookupType.LocalService.ToString(),
                                                SubText = value.Text
                                            });
                                        }
                                    }

                                    // A new AppID lookup is skipped when an AppID lookup with the
                                    // same Text already has an equal sub-entry set. For example,
                                    // two CLSID values pointing to the same AppID, both named
                                    // MyApp with no LocalService, give equal empty sets, so only
                                    // the first is added.
                                    bool sameSubLookups = false;
                                    var existedItem = this.Lookups.Where(el => el.Type == LookupType.AppID && el.Text.Equals(newAppIdLookup.Text));
                                    if (existedItem.Any())
                                    {
                                        foreach (var item in existedItem)
                                        {
                                            sameSubLookups |= SameSubLookups(newAppIdLookup.SubLookups, item.SubLookups);
                                        }
                                    }

                                    if (!sameSubLookups)
                                    {
                                        this.Lookups.Add(newAppIdLookup);
                                    }
                                }
                            }
                        }

                        var regKey = child.DiffFileNode as TRegKey;
                        var currentRegKey = regKey != null ? regKey.Name.ToUpperInvariant() : string.Empty;
                        if (regKey != null)
                        {
                            // For InprocServer32/64, ProgID and LocalServer32/64 subkeys, only the
                            // first default value becomes a sub-entry pointing at this item; the
                            // break stops the scan there.
                            if (currentRegKey.Equals("INPROCSERVER32") || currentRegKey.Equals("INPROCSERVER64"))
                            {
                                foreach (var value in regKey.Values)
                                {
                                    if (value.Name.Equals(string.Empty))
                                    {
                                        lookUp.SubLookups.Add(new SubLookup
                                        {
                                            SubLookupItem = this,
                                            SubText = value.Text,
                                            SubType = LookupType.InprocServer.ToString()
                                        });
                                        break;
                                    }
                                }
                            }
                        }

                        if (regKey != null && currentRegKey.Equals("PROGID"))
                        {
                            foreach (var value in regKey.Values)
                            {
                                if (value.Name.Equals(string.Empty))
                                {
                                    lookUp.SubLookups.Add(new SubLookup
                                    {
                                        SubLookupItem = this,
                                        SubText = value.Text,
                                        SubType = LookupType.ProgID.ToString()
                                    });
                                    break;
                                }
                            }
                        }

                        if (regKey != null)
                        {
                            if (currentRegKey.Equals("LOCALSERVER32") || currentRegKey.Equals("LOCALSERVER64"))
                            {
                                foreach (var value in regKey.Values)
                                {
                                    if (value.Name.Equals(string.Empty))
                                    {
                                        lookUp.SubLookups.Add(new SubLookup
                                        {
                                            SubLookupItem = this,
                                            SubText = value.Text,
                                            SubType = LookupType.LocalServer.ToString()
                                        });
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    this.Lookups.Add(lookUp);

                    // Interfaces are found through a ProxyStubClsid32 default value that equals
                    // this class GUID. The compare is ordinal and ignores case.
                    var nodeForSetLookup =
                        items.Where(el => el.DiffFileNode.FullPath.ToUpperInvariant().EndsWith("PROXYSTUBCLSID32\\") &&
                                          string.Equals((el.DiffFileNode as TRegValue).Text, this.Guid, StringComparison.OrdinalIgnoreCase));
                    if (nodeForSetLookup.Any())
                    {
                        foreach (var interfaceItem in nodeForSetLookup)
                        {
                            var newInterfaceLookup = new Lookup
                            {
                                Type = LookupType.Interface,
                                Text = "no name",
                                LookupItem = interfaceItem
                            };

                            // A matched item is a value, its Parent is the ProxyStubClsid32 key,
                            // and that key's Parent is the interface key. The interface's default
                            // value supplies the name. Interfaces with no default value are never
                            // added, and an Interface lookup whose name is already in the list is
                            // skipped.
                            foreach (var child in interfaceItem.Parent.Parent.Children)
                            {
                                var regVal = child.DiffFileNode as TRegValue;
                                if (regVal != null && regVal.Name.Equals(string.Empty))
                                {
                                    newInterfaceLookup.Text = regVal.Text;

                                    if (Lookups.Where(el => el.Type == LookupType.Interface && el.Text.Equals(regVal.Text)).Any())
                                    {
                                        break;
                                    }

                                    this.Lookups.Add(newInterfaceLookup);
                                    break;
                                }
                            }
                        }
                    }

                    // Hands this same list instance to all descendants, so later Adds on any of
                    // them show up everywhere.
                    SetLookupForChild();
                }
                #endregion

                #region AppID
                // Values are scanned in order and the scan stops at the default value. Only
                // LocalService entries listed before the default value become sub-entries.
                if (nodeFullName.EndsWith("APPID\\" + Guid))
                {
                    mainLoop = false;
                    var currentLookUp = new Lookup
                    {
                        Type = LookupType.AppID,
                        Text = "no name",
                        LookupItem = null
                    };

                    var regKey = this.DiffFileNode as TRegKey;
                    if (regKey != null)
                    {
                        foreach (var value in regKey.Values)
                        {
                            if (value != null && value.Name.Equals(string.Empty))
                            {
                                currentLookUp.Text = value.Text;
                                break;
                            }

                            if (value != null && value.Name.ToUpperInvariant().Equals("LOCALSERVICE"))
                            {
                                currentLookUp.SubLookups.Add(new SubLookup
                                {
                                    SubLookupItem = null,
                                    SubType = LookupType.LocalService.ToString(),
                                    SubText = value.Text
                                });
                            }

                        }

                        // The lookup is recorded only when the node really is a registry key; a
                        // failed cast leaves Lookups unchanged.
                        this.Lookups.Add(currentLookUp);
                        SetLookupForChild();
                    }
                }
                #endregion

                #region Interface
                // The interface's default value becomes its name; otherwise it stays "no name".
                if (nodeFullName.EndsWith("INTERFACE\\" + Guid))
                {
                    mainLoop = false;
                    Lookup lookUp = new Lookup
                    {
                        Type = LookupType.Interface,
                        Text = "no name",
                        LookupItem = null
                    };

                    var regKey = this.DiffFileNode as TRegKey;

                    if (regKey != null)
                    {
                        foreach (var value in regKey.Values)
                        {
                            if (value != null && value.Name.Equals(string.Empty))
                            {
                                lookUp.Text = value.Text;
                                break;
                            }
                        }

                        this.Lookups.Add(lookUp);
                        SetLookupForChild();
                    }
                }
                #endregion

                #region TypeLib
                if (nodeFullName.EndsWith("TYPELIB\\" + Guid))
                {
                    mainLoop = false;
                    var regKey = this.DiffFileNode as TRegKey;
                    if (regKey != null)
                    {
                        // One TypeLib lookup per subkey; AddSubTipeLibs fills each from that
                        // subkey's own branch. SetLookupForChild runs after every add, but because
                        // the same list instance is shared, children see all entries either way.
                        foreach (var subKey in regKey.SubKeys)
                        {
                            var lookUp = new Lookup
                            {
                                Type = LookupType.TypeLib,
                                Text = string.Empty,
                                LookupItem = null
                            };

                            AddSubTipeLibs(lookUp, subKey);

                            this.Lookups.Add(lookUp);
                            SetLookupForChild();
                        }
                    }
                }
                #endregion
            }

            // Recursion happens only when no category matched here. For a non-GUID node it carries
            // the search down to its descendants.
            if (this.Children != null && recursive && mainLoop)
            {
                foreach (var child in this.Children)
                {
                    child.BuildLookups(items, recursive);
                }
            }
        }

        /// <summary>
        /// True when both sets have the same count and every checked entry has a partner with equal
        /// SubText and SubType, compared case-sensitively. Partners are not consumed, so [A, A]
        /// against [A, B] also returns true.
        /// </summary>
        private bool SameSubLookups(IEnumerable<SubLookup> checkedItems, IEnumerable<SubLookup> existedItem)
        {
            var res = true;

            if (checkedItems.Count() != existedItem.Count())
            {
                return false;
            }

            foreach (var checkedSubLookup in checkedItems)
            {
                if (!existedItem.Where(el => el.SubText.Equals(checkedSubLookup.SubText) && el.SubType.Equals(checkedSubLookup.SubType)).Any())
                {
                    res = false;
                }
            }

            return res;
        }

        /// <summary>
        /// Descendants get the same List reference, which replaces whatever list they held before,
        /// including one they built themselves.
        /// </summary>
        private void SetLookupForChild()
        {
            if (this.Children != null)
            {
                foreach (var child in this.Children)
                {
                    child.Lookups = this.Lookups;
                    child.SetLookupForChild();
                }
            }
        }

        /// <summary>
        /// Expanding and including also reach the ancestors. Clearing IsVisibleExcl makes the
        /// parent recompute its exclusion flag from its children.
        /// </summary>
        public void SelectAndInclude()
        {
            this.IsExpanded = true;
            this.IsIncluded = true;
            this.IsVisibleIncl = true;
            this.IsVisibleExcl = false;
            this.IsSelected = true;
        }

        /// <summary>
        /// This item's own flag is left unchanged. Setting true on a child also re-includes the
        /// ancestors, and setting false clears the CreateMSI permissions of every descendant that
        /// changes.
        /// </summary>
        public void SetInclOrExclForChild(bool incl)
        {
            if (this.Children != null)
            {
                foreach (var child in this.Children)
                {
                    child.IsIncluded = incl;
                    child.SetInclOrExclForChild(incl);
                }
            }
        }

        /// <summary>
        /// isInclude true runs only the include pass, false runs only the exclude pass, and null
        /// runs both. An item is visible on a side when its State matches an enabled filter and its
        /// Included value matches that side. Modified and ModifiedAdded both fall under
        /// isCheckUpdated. For example, a Created item marked Incl with isCheckCreated true becomes
        /// IsVisibleIncl true; with all three filters off, both flags become false.
        /// </summary>
        public void TreeViewItemShortNewVisible(bool isCheckCreated, bool isCheckUpdated, bool isCheckDeleted, bool? isInclude = null)
        {
            if (isInclude == true || isInclude == null)
            {
                if ((isCheckCreated && this.DiffFileNode.State == State.Created && this.DiffFileNode.Included == IncExcl.Incl))
                {
                    this.IsVisibleIncl = true;
                }
                else if ((isCheckUpdated && (this.DiffFileNode.State == State.Modified || this.DiffFileNode.State == State.ModifiedAdded) && this.DiffFileNode.Included == IncExcl.Incl))
                {
                    this.IsVisibleIncl = true;
                }
                else if ((isCheckDeleted && this.DiffFileNode.State == State.Deleted && this.DiffFileNode.Included == IncExcl.Incl))
                {
                    this.IsVisibleIncl = true;
                }
                else
                {
                    // Hiding on the include side leaves ancestors as they are, unlike the exclude
                    // side, where hiding makes the parent recompute.
                    this.IsVisibleIncl = false;
                }
            }

            if (isInclude == false || isInclude == null)
            {
                if ((isCheckCreated && this.DiffFileNode.State == State.Created && this.DiffFileNode.Included == IncExcl.Excl))
                {
                    this.IsVisibleExcl = true;
                }
                else if ((isCheckUpdated && (this.DiffFileNode.State == State.Modified || this.DiffFileNode.State == State.ModifiedAdded) && this.DiffFileNode.Included == IncExcl.Excl))
                {
                    this.IsVisibleExcl = true;
                }
                else if (isCheckDeleted && this.DiffFileNode.State == State.Deleted && this.DiffFileNode.Included == IncExcl.Excl)
                {
                    this.IsVisibleExcl = true;
                }
                else
                {
                    this.IsVisibleExcl = false;
                }
            }

            // Children are evaluated after their parent. A visible child can then turn the parent
            // back on through the setter's upward walk, even when the parent's own state was
            // filtered out. Reversing this order would let the parent hide itself afterwards.
            // A child that turns hidden recomputes the parent from its siblings only, so a parent
            // whose own state qualified is shown again once its children are done.
            bool ownVisibleExcl = this.IsVisibleExcl;
            if (this.Children != null)
            {
                foreach (var child in this.Children)
                {
                    child.TreeViewItemShortNewVisible(isCheckCreated, isCheckUpdated, isCheckDeleted, isInclude);
                }
            }

            // Example: a Deleted item marked Excl with deletes enabled is set visible, then its
            // last child turns hidden, and the sibling check resets this item to false. The flag
            // captured before the loop puts it back to true.
            if (ownVisibleExcl && !this.IsVisibleExcl)
            {
                this.IsVisibleExcl = true;
            }
        }

        /// <summary>
        /// Public, so callers can raise notifications for computed properties such as
        /// DisplayNameInTree, which never raise their own.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Needs a non-null Parent; both callers check for it first. The scan includes this item,
        /// whose field is already updated by the time the setter calls it.
        /// </summary>
        private bool ExistVisibleExclItemInParent()
        {
            return Parent.Children.Any(child => child.IsVisibleExcl);
        }

        /// <summary>
        /// Children keep source order: files before subdirectories, values before subkeys. A failed
        /// cast returns before the collection is created, so such an item looks like a leaf. Files
        /// and values reach the default branch and get no children.
        /// </summary>
        private void FillChildTreeView(Predicate<TFile> filesFilter)
        {
            switch (this.DiffFileNode.ItemType)
            {
                case TNode.NodeType.TDirectory:
                    var currentDir = this.DiffFileNode as TDirectory;
                    if (currentDir == null)
                        return;
                    if (this.Children == null)
                        this.Children = new DispatchedObservableCollection<TreeViewItemShortNew>();
                    foreach (TFile file in currentDir.Files)
                    {
                        if (filesFilter == null || filesFilter(file))
                        {
                            TreeViewItemShortNew childNode = new TreeViewItemShortNew(file, this);
                            this.Children.Add(childNode);
                        }
                    }
                    foreach (TDirectory dir in currentDir.SubDirectories)
                    {
                        TreeViewItemShortNew childNode = new TreeViewItemShortNew(dir, this, filesFilter);
                        this.Children.Add(childNode);
                    }
                    break;
                case TNode.NodeType.TRegKey:
                    var currentRegKey = this.DiffFileNode as TRegKey;
                    if (currentRegKey == null)
                        return;
                    if (this.Children == null)
                        this.Children = new DispatchedObservableCollection<TreeViewItemShortNew>();
                    foreach (TRegValue value in currentRegKey.Values)
                    {
                        TreeViewItemShortNew childNode = new TreeViewItemShortNew(value, this);
                        this.Children.Add(childNode);
                    }
                    foreach (TRegKey key in currentRegKey.SubKeys)
                    {
                        TreeViewItemShortNew childNode = new TreeViewItemShortNew(key, this);
                        this.Children.Add(childNode);
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Skips leaves and empty collections; each child's setter cascades further down.
        /// </summary>
        private void SetCheckedStatusToChild(bool value)
        {
            if (Children != null && Children.Count > 0)
            {
                foreach (TreeViewItemShortNew child in Children)
                {
                    child.IsChecked = value;
                    child.SetCheckedStatusToChild(value);
                }
            }
        }

        /// <summary>
        /// The Text comes from the key's default value. The first subkey named 0, then its first
        /// subkey named win32, supplies the default value that becomes the single sub-entry,
        /// labeled with this key's name. Names are compared case-sensitively, so Win32 is not
        /// found. For example, a subkey named 1.0 holding 0\win32 with default value C:\x.tlb
        /// yields SubType 1.0 and SubText C:\x.tlb.
        /// </summary>
        private void AddSubTipeLibs(Lookup lookUp, TRegKey key)
        {
            #region Находим текст бранча
            foreach (var value in key.Values)
            {
                if (value != null && value.Name.Equals(string.Empty))
                {
                    lookUp.Text = value.Text;
                    break;
                }
            }
            #endregion

            foreach (var subKey in key.SubKeys)
            {
                if (subKey.Name.Equals("0"))
                {
                    foreach (var winKey in subKey.SubKeys)
                    {
                        if (winKey.Name.Equals("win32"))
                        {
                            foreach (var value in winKey.Values)
                            {
                                if (value != null && value.Name.Equals(string.Empty))
                                {
                                    lookUp.SubLookups.Add(new SubLookup
                                    {
                                        SubType = key.Name,
                                        SubText = value.Text
                                    });
                                    break;
                                }
                            }

                            break;
                        }
                    }

                    break;
                }
            }
        }
    }

    #endregion
}
