/*
 * Holds a package's Directory table in memory, keyed by Identifier, and fills it in several ways:
 * from the rows of an already parsed MSI, from DirInfo descriptions (AddDir, AddDirNoSubs,
 * AddEmptyFolder), from raw paths (AddVirtDir), and from an in-memory folder tree that AddRoot
 * builds and AddRecord then walks top-down through AddParent and AddDirectory. Many add paths also
 * write rows into other tables through DB, such as Property, CustomAction, InstallExecuteSequence,
 * RemoveFile, File, Component and CreateFolder. GetFullPath turns a record back into a filesystem
 * path by climbing its parent chain, caching results per instance and prefixing drives remembered
 * in RootDrives. Derived strategies supply OnParse(XDocument); Parse(XDocument) runs it and then
 * starts cabinet creation for packages that are not transforms.
 */
using System;
using VALVINEX.Common;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using VALVINEX.Common.Logging;
using MsiDataModel;
using BusinessLayer.DiffModel;
using System.Text.RegularExpressions;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using DataLayer;
using VALVINEX.Common.MsiDllWrapper;
using System.Collections.Generic;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Common;
using BusinessLayer.Common.Utils;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.FileSystem.IniFile;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using GalaSoft.MvvmLight.Messaging;
using BusinessLayer.MsiParser;
using System.Collections;
using BusinessLayer.Tables.Core.Directory.CustomDirParsing;

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
  internal abstract class DirectoryBase : IdentifierTable<DirectoryRecord>, IDirectoryParseStrategy, IParseMsiStrategy
  {
    #region Data members

    /// <summary>
    /// Per-parent counter for the "~N" suffix made by GetShortName. Because it is static it is
    /// shared by every instance, and the shown code never resets it, so numbering for a parent id
    /// carries on across tables.
    /// </summary>
    private static readonly Dictionary<Identifier, short> Counters =
      new Dictionary<Identifier, short>();

    /// <summary>
    /// Matches a single word character followed by a colon at the very start, e.g. "C:" in
    /// "C:\App". It is used to detect drive-rooted paths and to capture the drive.
    /// </summary>
    private static readonly Regex DriveRe = new Regex("^\\w:", RegexOptions.IgnoreCase);
    /// <summary>
    /// Characters that cannot appear in a short name; any one of them forces shortening even when
    /// the name is eight characters or fewer.
    /// </summary>
    private static readonly Regex ShortNameInvalidCharsRe = new Regex(@"[+,;=\[\] .]");

    private readonly Dictionary<Identifier, string> PathCache = new Dictionary<Identifier, string>();
    /// <summary>
    /// Drive prefix, such as "D:", per directory id. AddDirectory records it from
    /// TreeItem.RootDrive, and GetFullPath puts it in front of the computed path.
    /// </summary>
    private readonly Dictionary<Identifier, string> RootDrives = new Dictionary<Identifier, string>();

    /// <summary>
    /// Sequence key used as the anchor for new property-setting actions: their sequence search
    /// starts one past this row's number.
    /// </summary>
    private const string CostFinalizeCustomActionKey = "CostFinalize";

    /// <summary>
    /// Used by AddCustomDir to pick a parser per directory id; when it is null, custom directories
    /// are silently skipped.
    /// </summary>
    protected ICustomDirParserFactory _customDirParserFactory;

    /// <summary>
    /// Sentinel root of the tree built by AddRoot. Its Name stays null, and AddDirectory's upward
    /// walk uses that null to know it has reached the top.
    /// </summary>
    protected readonly TreeItem Root = new TreeItem();

    /// <summary>
    /// Node of the folder tree that AddRoot builds. Folders is keyed by path segment. Record and
    /// IsAdded are set once AddParent or AddDirectory writes the node to the table, which lets
    /// AddRecord skip nodes that are already done.
    /// </summary>
    protected class TreeItem
    {
      public TreeItem Parent { get; set; }
      public string Name { get; set; }
      public IDictionary<string, TreeItem> Folders { get; set; }
      public IEnumerable<FileInfo> Files { get; set; }
      public bool IsAdded { get; set; }
      public DirectoryRecord Record { get; set; }
      /// <summary>
      /// Drive text such as "D:" captured by AddRoot from the source path; AddDirectory copies it
      /// into RootDrives.
      /// </summary>
      public string RootDrive { get; set; }


      public override string ToString()
        => $"Name='{Name}', RootDrive='{RootDrive}'";
    }

    #endregion // Data members

    #region IParseStrategy Members

    /// <seealso cref="IParseStrategy.TableName" />
    public override string TableName
    {
      get { return "Directory"; }
    }

    /// <summary>
    /// Adds a record to the table
    /// </summary>
    /// <param name="path">The path to the record</param>
    /// <returns>The record for the existing or newly created record</returns>
    [Obsolete("Wrong logic. Do not use it.")]
    public Identifier AddRecord(string path)
    {
      // AddRoot inserts the path into the tree, creating missing nodes, and returns the deepest
      // node for it.
      TreeItem treeItem = AddRoot(new DirInfo {Path = path});

      // The upward walk collects nodes deepest-first, and the stack reverses them so parents are
      // written before children. Root itself, whose Parent is null, is never pushed.
      var stackTreeItem = new Stack<TreeItem>();

      while (treeItem.Parent != null)
      {
        stackTreeItem.Push(treeItem);

        treeItem = treeItem.Parent;
      }

      TreeItem currentItem = null;

      while (stackTreeItem.Count > 0)
      {
        currentItem = stackTreeItem.Pop();

        // AddDirectory recurses into child folders, so a node popped later may already have been
        // added by its parent's call.
        if (!currentItem.IsAdded)
        {
          // Nodes directly under Root see Root's null Record and go to AddParent as top-level
          // entries, e.g. a "ProgramFilesFolder" segment. Deeper nodes are added under their
          // parent's id.
          if (currentItem.Parent.Record != null)
            AddDirectory(currentItem, currentItem.Parent.Record.DirectoryId);
          else
            AddParent(currentItem);
        }
      }

      // After the loop, currentItem is the deepest node. If it got no record, for instance when
      // AddParent returned an existing key without setting Record, the lookup below is used
      // instead.
      if (currentItem != null && currentItem.Record != null)
        return currentItem.Record.DirectoryId;

      // Fallback: look for an existing key whose text equals the MSI form of the path; if none
      // exists, NotSupportedException with the PATH_ERROR text is thrown.
      Identifier key =
        Keys.FirstOrDefault(identifier => identifier.ToString() == DictionaryHolder.PackagerToMsi(path));

      if (key == null)
      {
        throw new NotSupportedException(Messages.GetText("PATH_ERROR"));
      }
      return key;
    }

    /// <summary>
    /// Creates a new DefaultDir instance based on dir name and it's parent
    /// </summary>
    /// <param name="dirName">The directory name</param>
    /// <param name="parentDir">The parent directory key</param>
    /// <returns>Newly created DefaultDir instance if dirName isn't null, null otherwise</returns>
    [Obsolete]
    public static DefaultDir CreateDefaultDir(string dirName, Identifier parentDir)
    {
      // Builds a "short|long" DefaultDir. For example, "Program Files" loses its space to
      // "ProgramFiles"; with the parent's counter at 1 the tail length is 8-1-1=6, giving
      // "PROGRA~1|Program Files", and the counter moves to 2.
      try
      {
        return new DefaultDir(string.Format("{0}|{1}", GetShortName(dirName, parentDir), dirName));
      }
      catch (FormatException ex)
      {
        // A FormatException raised while building the value is reported as an error log event, and
        // null is returned instead of a DefaultDir.
        Messenger.Default.Send(new CreateMsiLogEvent(
                                 BasicLogEvent.LogType.ERROR,
                                 string.Format("{0} '{1}'\n{2}",
                                               Messages.GetText("DEFAULTDIR_NOTCREATED"), dirName, ex), "", null));
        return null;
      }
    }

    /// <summary>
    /// Gets the full path to the directory pointer by dirId
    /// </summary>
    /// <param name="dirId">The unique directory identifier</param>
    /// <returns>The full path to the directory pointer by dirId</returns>
    public string GetFullPath(Identifier dirId)
    {
      // Resolved paths are cached by id in this table, so the new table of each package starts
      // empty. The cache is never cleared here, so a stale entry outlives changes to the table.
      if (PathCache.ContainsKey(dirId))
        return PathCache[dirId];

      DirectoryRecord dir = this[dirId];

      // TARGETDIR resolves to the system drive root, e.g. "C:\", and this result is not stored in
      // PathCache.
      if (dir.DirectoryId == Identifier.TARGETDIR) // targetdir path
      {
        return Environment.GetEnvironmentVariable("SystemDrive") + "\\";
      }

      string path = String.Empty;

      // Directory ids listed in SpecialFolders resolve straight to the local machine's folder and
      // are returned at once without caching.
      if (DictionaryHolder.SpecialFolders.ContainsKey(dir.DirectoryId.ToString())) //setdirs changing program files
        path = ZlpPathHelper.Combine(
          Environment.GetFolderPath(
            DictionaryHolder.SpecialFolders[dir.DirectoryId.ToString()]), path);

      if (!String.IsNullOrEmpty(path))
        return path;

      // For other directories the path starts from the record's own name, using the long name when
      // present and the short one otherwise.
      Filename fileName = dir.DefaultDir.Dir;

      path = ZlpPathHelper.Combine(path, fileName.Long ?? fileName.Short);

      // Climbs parent links until it reaches a null parent, TARGETDIR, or a "ROOTDRIVE_" entry;
      // the drive for the last case is added further down from RootDrives.
      while (dir.Directory_Parent != null && dir.Directory_Parent != Identifier.TARGETDIR &&
             !dir.Directory_Parent.ToString().StartsWith("ROOTDRIVE_"))
      {
        dir = this[dir.Directory_Parent];

        // UserProfileFolder and "." entries add no segment, because "." places a directory at its
        // parent's location. For special folders the current user's shell folder path, with
        // environment variables expanded, is preferred, and PathResolver is used when that path is
        // empty.
        if (dir.DirectoryId.ToString().CompareTo("UserProfileFolder") != 0 &&
            dir.DefaultDir.Dir.PathName.CompareTo(".") != 0)
        {
          if (DictionaryHolder.SpecialFolders.ContainsKey(dir.DirectoryId.ToString()))
          {
            string userPath = ShellFoldersResolver.GetShellPathHKCU(dir.DirectoryId.ToString());

            if (!string.IsNullOrEmpty(userPath))
            {
              path = ZlpPathHelper.Combine(
                EnvironmentVariables.TryToExpandEnvVar(userPath),
                path);
            }
            else
            {
              path = PathResolver.GetSpecDirPath(path, dir);
            }
          }
          else
            path = PathResolver.GetSpecDirPath(path, dir);
        }
      }

      // Ids that appear as values in MsiDirs are resolved again by PathResolver against the
      // requested record (dir now points to an ancestor), and that result is not cached.
      if (DictionaryHolder.MsiDirs.ContainsValue(dirId.ToString()))
      {
        return PathResolver.GetSpecDirPath(path, this[dirId]);
      }

      // Example: RootDrives maps the id to "D:" and path is "App\Bin", so the result becomes
      // "D:\App\Bin". A path that already starts with "D:\" is left as it is.
      if (RootDrives.ContainsKey(dirId) && !path.StartsWith(RootDrives[dirId] + "\\"))
      {
        path = RootDrives[dirId] + "\\" + path;
      }

      // An empty result is cached as well, and it is also reported as a mismatch log event.
      PathCache.Add(dirId, path);

      if (string.IsNullOrEmpty(path))
        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.MISMATCH,
                                                     $"{Messages.GetText("PATH_EMPTY")} '{dirId}'", "", null));

      return path;
    }

    /// <seealso cref="IParseMsiStrategy.Parse(BusinessLayer.MsiParser.MsiParsed)" />
    public void Parse(MsiParsed msi)
    {
      // Reads the parsed package's "directory" table; when the package has none, nothing is added.
      MsiTable directoryTable = msi.Msi.GetTable("directory");

      if (directoryTable == null) return;

      foreach (MsiRow row in directoryTable.Rows)
      {
        // The columns are taken by position: Directory, Directory_Parent, DefaultDir.
        string directory = row[0] as string;
        string directoryParent = row[1] as string;
        string defDir = row[2] as string;

        Identifier directoryRowKey = new Identifier(directory);

        DirectoryRecord directoryRecord =
          new DirectoryRecord(directoryRowKey, new Identifier(directoryParent), new DefaultDir(defDir, false));

        // Rows loaded from the existing package are marked with no pending persist action.
        directoryRecord.PersistAction = RecordAction.None;
        directoryRecord.DirRealName = directory;

        MsiDirectory dir =
          msi.ParsedDirectories.FirstOrDefault(item => item.Id.Equals(directory));

        // Every table row must have a matching entry in ParsedDirectories; the first row without
        // one aborts the parse, and rows added before it stay in the table.
        if (dir == null)
        {
          throw new KeyNotFoundException();
        }

        directoryRecord.IsMsiDir = dir.IsStandardDir;

        directoryRecord.IsMsmDir = dir.IsMsmDir;

        // The resolved path wins over the target path; AllPaths keeps every target path for the
        // lookups in GetDirectoryByPath and AddVirtDir.
        if (!String.IsNullOrEmpty(dir.ResolvedPath))
        {
          directoryRecord.Path = dir.ResolvedPath;
        }
        else
        {
          directoryRecord.Path = dir.TargetPath;
        }

        directoryRecord.AllPaths = dir.AllTargetPaths;

        this.Add(directoryRowKey, directoryRecord);
      }
    }

    /// <summary>
    /// Gives an empty per-user directory a RemoveFile row, unless the profile excludes user folders
    /// or the id is one of the known user directories. A node counts as empty when Files is null or
    /// has no items. Record must already be set on the node.
    /// </summary>
    private void CheckForUserPart(TreeItem treeItem)
    {
      Identifier dirId = treeItem.Record.DirectoryId;

      if ( treeItem.Files == null
         || (treeItem.Files != null && treeItem.Files.Count() == 0) )
      {
        if (IsPerUser(dirId)
            && !ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable
            && !DictionaryHolder.UserDirs.ContainsValue(dirId.ToString()))
        {
          string dirName = treeItem.Record.DefaultDir.Dir.PathName;
          // Names starting with "." (a directory at its parent's location) would give a useless
          // entry, so the directory id is used as the name instead.
          if (dirName.StartsWith("."))
            dirName = treeItem.Record.DirectoryId.ToString();
          DB.RemoveFile.AddRecord(dirName, null, dirId);
        }
      }
    }
    #endregion // IParseStrategy Members

    /// <summary>
    /// Maps a packager name to its MSI directory id through MsiDirs when a mapping exists, then
    /// returns the matching existing key, or null when the table has none.
    /// </summary>
    private Identifier FromExistingKey(string key)
    {
      string directoryId;
      DictionaryHolder.MsiDirs.TryGetValue(key, out directoryId);

      Identifier id = (directoryId == null)
        ? new Identifier(key)
        : new Identifier(directoryId);

      return
        Keys.FirstOrDefault(i => i == id);
    }

    /// <summary>
    /// Names of eight characters or fewer with no invalid characters come back unchanged, e.g.
    /// "Bin".
    /// </summary>
    [Obsolete("ToDo: make obsolete.")]
    private static string GetShortName(string name, Identifier parentDirectory)
    {
      string shortName = name;

      if (name.Length > 8 || ShortNameInvalidCharsRe.Match(name).Success)
      {
        shortName = ShortNameInvalidCharsRe.Replace(name, string.Empty);

        if (!Counters.ContainsKey(parentDirectory))
          Counters[parentDirectory] = 1;

        const int totalTailLength = 8;

        // The kept prefix shrinks as the counter gains digits: counter 10 gives 8-2-1=5
        // characters. It is also clamped to the stripped name's length, so "a+b" becomes "ab" and
        // then "AB~1".
        int tailLength = totalTailLength - Counters[parentDirectory].ToString().Length - 1;

        if (tailLength > shortName.Length)
          tailLength = shortName.Length;

        // Post-increment: the next name generated under the same parent gets the next number.
        string shortTail = shortName.Substring(0, tailLength) + '~' + Counters[parentDirectory]++;

        shortName = shortTail.ToUpperInvariant();
      }

      return shortName;
    }

    /// <summary>
    /// Adds a top-level tree node as a directory record whose parent comes from SpecialParents, or
    /// TARGETDIR by default. It first makes sure that parent exists, recursing into the parent's
    /// tree node when the tree has one. When the name already maps to an existing key, that key is
    /// returned and the node is left unmarked.
    /// </summary>
    private Identifier AddParent(TreeItem treeItem)
    {
      Identifier key = FromExistingKey(treeItem.Name);

      if (key == null)
      {
        // DefaultDir comes from the configured DefaultDirs entry, or "." (the parent's location)
        // when there is none.
        string defDir = DictionaryHolder.DefaultDirs.ContainsKey(treeItem.Name)
          ? DictionaryHolder.DefaultDirs[treeItem.Name]
          : ".";

        DefaultDir defaultDir = new DefaultDir(defDir);

        // A "ROOTDRIVE_x" node with no configured DefaultDir gets its name built under TARGETDIR
        // instead of ".".
        if (defDir.CompareTo(".") == 0 && treeItem.Name.StartsWith("ROOTDRIVE_"))
        {
          defaultDir = treeItem.Name.GetComplexDirectoryName(Identifier.TARGETDIR);
        }

        Identifier parentKey =
          new Identifier(DictionaryHolder.SpecialParents.ContainsKey(treeItem.Name)
                           ? DictionaryHolder.SpecialParents[treeItem.Name]
                           : "TARGETDIR");

        DirectoryRecord directoryRecord =
          new DirectoryRecord(new Identifier(treeItem.Name), parentKey, defaultDir);

        string dirKey = parentKey.ToString();

        // The parent must exist before the child refers to it. If the tree has no node for the
        // parent, it is added directly under TARGETDIR using its configured DefaultDir; otherwise
        // its node is added through recursion.
        if (FromExistingKey(dirKey) == null)
        {
          if (!Root.Folders.ContainsKey(dirKey))
            this.Add(parentKey, new DirectoryRecord(parentKey, Identifier.TARGETDIR,
                                                    new DefaultDir(DictionaryHolder.DefaultDirs[dirKey])));
          else
            AddParent(Root.Folders[dirKey]);
        }

        this.Add(directoryRecord.DirectoryId, directoryRecord);

        treeItem.Record = directoryRecord;

        treeItem.IsAdded = true;

        return directoryRecord.DirectoryId;
      }
      return key;
    }

    /// <summary>
    /// Writes one tree node, and through recursion its whole subtree, into the table. It rebuilds
    /// the node's full packager path, splits its MSI form into segments, reuses or creates the
    /// records for intermediate segments, creates the leaf record, then adds child folders and
    /// files under the leaf's key.
    /// </summary>
    private void AddDirectory(TreeItem treeItem, Identifier parent)
    {
      string dirName = treeItem.Name;

      if (GeneralConfiguration.MSITemplate.ContainsSpec(dirName, false))
      {
        Logger.Log(LogLevel.INFO, "{0}: '{1}'", Messages.GetText("DIR_FOUND"), dirName);
        dirName = dirName + "1";
      }

      string dirPath = treeItem.Name;

      TreeItem treeParent = treeItem.Parent;

      // Walks up to Root, whose Name is null, prefixing each ancestor's name; a TARGETDIR ancestor
      // contributes its RootDrive instead. For example, ProgramFilesFolder > App > Bin gives
      // "ProgramFilesFolder\App\Bin".
      while (treeParent != null && treeParent.Name != null)
      {
        dirPath = (treeParent.Name == "TARGETDIR")
                    ? treeParent.RootDrive + "\\" + dirPath
                    : treeParent.Name + "\\" + dirPath;
        treeParent = treeParent.Parent;
      }

      Identifier dirParent = parent;
      dirName = DictionaryHolder.PackagerToMsi(dirPath);

      // Directories under a user directory start segment resolution from TARGETDIR instead of the
      // given parent.
      if (DictionaryHolder.IsUnderUserDir(dirPath))
      {
        dirParent = Identifier.TARGETDIR;
      }

      string[] dirs = dirName.Split(Path.DirectorySeparatorChar);

      if (dirs.Length > 1) // long path
      {
        string buildPath = string.Empty;
        for (int i = 0; i < dirs.Length; i++)
        {
          // Normalised id text of the segment, used for a case-insensitive "contains" match
          // against existing directory ids.
          string dirKey = new Identifier(dirs[i]).ToString();

          buildPath = (i > 0) ? buildPath + "\\" + dirs[i] : dirs[i];

          // For a ROOTDRIVE_ path the drive property name is replaced by its value, so the path
          // can be compared with GetFullPath output; e.g. "ROOTDRIVE_D\App" with property value
          // "D:\" becomes "D:\App".
          if (buildPath.StartsWith("ROOTDRIVE_"))
          {
            var driveLetter = dirPath.Substring(0, dirPath.IndexOf("\\"));
            string driveLetterVal = DB.Property[driveLetter].Value;
            buildPath = buildPath.Replace(driveLetter + "\\", driveLetterVal);
          }

          buildPath = DictionaryHolder.MsiToPackager(buildPath);

          bool found = false;

          // For the first segment, any id containing it counts as found and dirParent is left
          // alone. For later segments, the candidate's full path must equal buildPath, ignoring
          // case, and the match becomes the parent of the next segment.
          foreach (
            DirectoryRecord dir in
              DB.Directory.Values.Where(dir => dir.DirectoryId.ToString().ToLower().Contains(dirKey.ToLower())))
          {
            if (i == 0)
            {
              found = true;
              break;
            }

            if (DB.Directory.GetFullPath(dir.DirectoryId).ToLower().CompareTo(buildPath.ToLower()) == 0)
            {
              dirParent = dir.DirectoryId;
              found = true;
              break;
            }
          }

          // An unmatched segment gets a fresh unique key. If it names a predefined directory, the
          // parent and DefaultDir come from that definition, and any missing predefined ancestors
          // are inserted.
          if (!found)
          {
            DefaultDir defaultDir = null;
            Identifier directoryId = NewUniqueKey(dirs[i]);
            dirName = dirs[i];

            IEnumerable<DictionaryHolder.PreDefinedDirectories> spec =
              DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(dirName.ToLower()) == 0);

            if (spec.Count() > 0)
            {
              DictionaryHolder.PreDefinedDirectories predefined = spec.FirstOrDefault();

              bool exit = false;
              dirParent = new Identifier(predefined.DirectoryParent);
              defaultDir = new DefaultDir(predefined.DefaultDir);

              string ancestorId = predefined.DirectoryParent;
              // Inserts predefined ancestors up the chain until one already exists. Each continue
              // jumps straight to the while test, which ends the loop because exit has just been
              // set.
              do
              {
                if (Keys.Contains(new Identifier(ancestorId)))
                {
                  exit = true;
                  continue;
                }
                IEnumerable<DictionaryHolder.PreDefinedDirectories> specParent =
                  DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(ancestorId.ToLower()) == 0);
                var parentRecord = new DirectoryRecord(new Identifier(specParent.FirstOrDefault().Directory),
                                                 new Identifier(specParent.FirstOrDefault().DirectoryParent),
                                                 new DefaultDir(specParent.FirstOrDefault().DefaultDir));
                this[new Identifier(specParent.FirstOrDefault().Directory)] = parentRecord;
                if (Keys.Contains(new Identifier(specParent.FirstOrDefault().DirectoryParent)))
                {
                  exit = true;
                  continue;
                }
                else
                {
                  ancestorId = specParent.FirstOrDefault().DirectoryParent;
                }
              } while (!exit);
            }
            else if (i > 0 && dirParent == Identifier.TARGETDIR)
            {
              var parentDir = buildPath.Substring(0, buildPath.LastIndexOf("\\"));
              var splitParent = new Identifier(dirs[i - 1]);
              var parents = DB.Directory.Values.Where(
                dir => dir.DirectoryId == splitParent && DB.Directory.GetFullPath(dir.DirectoryId).ToLower().CompareTo(parentDir.ToLower()) == 0);
              dirParent = parents.Count() > 0 ? parents.FirstOrDefault().DirectoryId : splitParent;
            }

            // Only intermediate segments are stored here. The last segment becomes leafKey below.
            if (i != dirs.Length - 1)
            {
              if (defaultDir == null)
                defaultDir = dirName.GetComplexDirectoryName(dirParent);

              var newDir = new DirectoryRecord(directoryId, dirParent, defaultDir);

              this[directoryId] = newDir;

              dirParent = directoryId;
            }
          }
        }
      }

      // When the leaf key already exists and this is a single-segment path whose existing record
      // resolves to the same path, the directory is treated as present: the method returns without
      // marking the node or visiting its children. Any other clash gets a fresh unique key.
      Identifier leafKey = new Identifier(dirName);

      if (Keys.Contains(leafKey))
      {
        if (dirs.Length == 1 && GetFullPath(leafKey).ToLower().CompareTo(dirPath.ToLower()) == 0)
        {
          return;
        }
        else
        {
          leafKey = NewUniqueKey(dirName);
        }
      }

      // The leaf's DefaultDir is derived from its name and parent, unless the name is a predefined
      // directory; then the predefined parent and DefaultDir replace it and missing predefined
      // ancestors are inserted, as above.
      DefaultDir leafDefaultDir = dirName.GetComplexDirectoryName(dirParent);

      IEnumerable<DictionaryHolder.PreDefinedDirectories> specDir =
        DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(dirName.ToLower()) == 0);

      if (specDir.Count() > 0)
      {
        DictionaryHolder.PreDefinedDirectories predefined = specDir.FirstOrDefault();

        bool exit = false;
        dirParent = new Identifier(predefined.DirectoryParent);
        leafDefaultDir = new DefaultDir(predefined.DefaultDir);

        string ancestorId = predefined.DirectoryParent;
        do
        {
          if (Keys.Contains(new Identifier(ancestorId)))
          {
            exit = true;
            continue;
          }
          IEnumerable<DictionaryHolder.PreDefinedDirectories> specParent =
            DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(ancestorId.ToLower()) == 0);
          var parentRecord = new DirectoryRecord(new Identifier(specParent.FirstOrDefault().Directory),
                                           new Identifier(specParent.FirstOrDefault().DirectoryParent),
                                           new DefaultDir(specParent.FirstOrDefault().DefaultDir));
          this[new Identifier(specParent.FirstOrDefault().Directory)] = parentRecord;
          if (Keys.Contains(new Identifier(specParent.FirstOrDefault().DirectoryParent)))
          {
            exit = true;
            continue;
          }
          else
          {
            ancestorId = specParent.FirstOrDefault().DirectoryParent;
          }
        } while (!exit);
      }

      DirectoryRecord dirRecord = new DirectoryRecord(leafKey, dirParent, leafDefaultDir);

      this[leafKey] = dirRecord;

      // Remembered so that GetFullPath can put the drive in front of this directory's path.
      if (treeItem.RootDrive != null)
      {
        RootDrives[leafKey] = treeItem.RootDrive;
      }

      treeItem.IsAdded = true;

      treeItem.Record = dirRecord;

      // Runs after Record is set, because CheckForUserPart reads the node's record.
      CheckForUserPart(treeItem);

      // Children are added under the leaf key, so the whole subtree is written here; AddRecord
      // later skips those nodes through IsAdded.
      if (treeItem.Folders != null && treeItem.Folders.Count() > 0)
      {
        foreach (TreeItem child in treeItem.Folders.Values)
          AddDirectory(child, leafKey);
      }

      if (treeItem.Files != null && treeItem.Files.Count() > 0)
        DB.File.AddFiles(
          treeItem.Files,
          leafKey);
    }

    /// <summary>
    /// Inserts a path into the tree under Root, creating missing nodes, and returns the deepest
    /// node with the path's files attached. A drive other than the one in the ROOTDRIVE property
    /// becomes a "ROOTDRIVE_&lt;letter&gt;" segment. The first time a drive is seen, it also gets a
    /// Property row, a Directory record, a property-setting custom action and a sequence row after
    /// CostFinalize.
    /// </summary>
    [Obsolete("Looks like that this method is used only in obsolete strategy. JD: not sure.")]
    protected TreeItem AddRoot(DirInfo dir)
    {
      string path = dir.Path;

      Match mDrive = DriveRe.Match(dir.Path);

      string oldDrive = string.Empty;
      // newDrive defaults to "C:\" for paths without a drive and otherwise becomes the upper-cased
      // drive plus a backslash, e.g. "d:" gives "D:\".
      string newDrive = @"C:\";

      if (mDrive.Success)
      {
        oldDrive = mDrive.Value;
        newDrive = (oldDrive + "\\").ToUpper();
      }

      string[] dirs = DictionaryHolder.PackagerToMsi(path).Split(Path.DirectorySeparatorChar);

      TreeItem currentItem = Root;

      for (int i = 0; i < dirs.Length; i++)
      {
        string curDir = dirs[i];

        // Only a segment equal to the captured drive, on a drive that differs from the ROOTDRIVE
        // property value, is renamed; the ROOTDRIVE property must exist.
        if (curDir.ToLower().CompareTo(oldDrive.ToLower()) == 0 &&
            newDrive.ToLower().CompareTo(DB.Property[new Identifier("ROOTDRIVE")].Value.ToLower()) != 0)
        {
          curDir = "ROOTDRIVE_" + oldDrive.Substring(0, 1);

          if (!DB.Property.ContainsKey(new Identifier(curDir)))
          {
            DB.Property.AddRecord(new Identifier(curDir), newDrive);

            DB.Directory.Add(new Identifier(curDir),
                             new DirectoryRecord(new Identifier(curDir), Identifier.TARGETDIR,
                                                 curDir.GetComplexDirectoryName(Identifier.TARGETDIR)));

            DB.CustomAction.AddRecord("CA_Set_" + curDir,
                                      (int)(CustomActionType.msidbCustomActionTypeProperty | CustomActionType.msidbCustomActionTypeTextData), new Identifier(curDir),
                                      '[' + curDir + ']');

            // Searches for a free sequence number starting one past CostFinalize and stepping up
            // until no InstallExecuteSequence row uses it; e.g. CostFinalize at 1000 with 1001 and
            // 1002 taken gives 1003.
            int? seq = DB.InstallExecuteSequence[CostFinalizeCustomActionKey].Sequence + 1;

            bool found = false;

            do
            {
              var instSeq = seq;
              var instances = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == instSeq);
              if (instances != null && instances.Count() > 0)
              {
                seq = seq + 1;
              }
              else
              {
                found = true;
              }
            } while (!found);

            DB.InstallExecuteSequence.AddRecord("CA_Set_" + curDir, "Not REMOVE~=\"ALL\"", seq);
          }
        }

        TreeItem parent = currentItem;

        // Folders dictionaries are created lazily as the walk goes down.
        IDictionary<string, TreeItem> folders = currentItem.Folders ?? new Dictionary<string, TreeItem>();

        parent.Folders = folders;

        IDictionary<string, TreeItem> extFolders = folders;

        if (!extFolders.ContainsKey(curDir))
        {
          extFolders[curDir] = new TreeItem {Name = curDir};
          extFolders[curDir].Parent = currentItem;
        }

        // RootDrive is set on every node the walk passes through, the Root sentinel included, as
        // well as on the final node.
        if (!string.IsNullOrEmpty(oldDrive))
        {
          currentItem.RootDrive = oldDrive;
        }

        currentItem = extFolders[curDir];
      }

      // The final node's files are replaced, so adding the same path twice keeps only the second
      // file set.
      currentItem.Files = dir.Files;

      if (!string.IsNullOrEmpty(oldDrive))
      {
        currentItem.RootDrive = oldDrive;
      }

      return currentItem;
    }

    public void AddTargetDir()
    {
      // TARGETDIR is added only once, with a null parent and "SourceDir" as its DefaultDir.
      if (ContainsKey(Identifier.TARGETDIR))
        return;

      DirectoryRecord targetDir = new DirectoryRecord(Identifier.TARGETDIR, Identifier.NULL, new DefaultDir("SourceDir"));
      Add(targetDir.DirectoryId, targetDir);
    }

    /// <summary>
    /// Возвращает полный путь для directory с переданным id
    /// </summary>
    /// <param name="dirId">ID в таблице Directory</param>
    /// <returns>Полный путь к поддиректории</returns>
    public string GetPath(Identifier dirId)
    {
      // Returns the stored Path, or "" for an unknown id; unlike GetFullPath, nothing is computed.
      if (!ContainsKey(dirId))
        return "";
      return this[dirId].Path;
    }

    /// <summary>
    /// Returns the first directory whose Path or any AllPaths entry equals the given path, ignoring
    /// case and trailing backslashes; e.g. "C:\App\" matches a Path of "C:\App". Records whose
    /// AllPaths is null are never matched, and the search runs over DB.Directory rather than this
    /// instance.
    /// </summary>
    public DirectoryRecord GetDirectoryByPath(string directoryPath)
    {
      directoryPath = directoryPath.TrimEnd('\\');
      return DB.Directory.Values.FirstOrDefault(
        item =>
        item.AllPaths != null
        && (item.Path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase)
            || item.AllPaths.Any(path => path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase))));
    }

    /// <summary>
    /// Same matching rule as GetDirectoryByPath, but returns every match lazily.
    /// </summary>
    public IEnumerable<DirectoryRecord> GetDirectoriesByPath(string directoryPath)
    {
      directoryPath = directoryPath.TrimEnd('\\');
      return DB.Directory.Values.Where(
        item =>
        item.AllPaths != null
        && (item.Path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase)
            || item.AllPaths.Any(path => path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase))));
    }

    /// <summary>
    /// Получает пуь директории по ее directoryId
    /// </summary>
    /// <param name="dirId">ID директории</param>
    /// <returns>Полный путь до директории</returns>
    public string GetDirectoryIdPath(Identifier dirId)
    {
      // Builds a path from DefaultDir names only, from the directory up to TARGETDIR or a null
      // parent; e.g. Bin under App under TARGETDIR gives "App\Bin". Parents named "." are skipped,
      // while the directory's own name is kept as it is. TARGETDIR itself gives "".
      string idPath = "";
      Identifier currId = dirId;
      if (currId == Identifier.TARGETDIR)
        return idPath;
      Identifier parentId = DB.Directory[currId].Directory_Parent;
      idPath = DB.Directory[currId].DefaultDir.Dir != null ? DB.Directory[currId].DefaultDir.Dir.PathName : DB.Directory[currId].DefaultDir.ToString();
      while (parentId != Identifier.TARGETDIR && parentId != Identifier.NULL)
      {
        DefaultDir defDir = DB.Directory[parentId].DefaultDir;
        if (defDir.Dir != null)
        {
          if (!defDir.Dir.PathName.Equals(".", StringComparison.OrdinalIgnoreCase))
            idPath = ZlpPathHelper.Combine(defDir.Dir.PathName, idPath);
        }
        else
          idPath = ZlpPathHelper.Combine(defDir.ToString(), idPath);
        currId = parentId;
        parentId = DB.Directory[currId].Directory_Parent;
      }
      return idPath;
    }

    /// <summary>
    /// Проверяет, является ли данная директоиря пользовательской
    /// </summary>
    /// <param name="directoryId">ID предполагаемой пользовательской директории</param>
    /// <returns>True, если директория пользовательская</returns>
    public bool IsPerUser(Identifier directoryId)
    {
      // Missing ids or lookup exceptions are reported as not per-user.
      try
      {
        return this[directoryId] != null ? this[directoryId].UnderUser : false;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Adds a directory that has no files, renaming the id when it already exists and hanging it
    /// under TARGETDIR when no parent is given. A component made through AddCreateDir and a
    /// CreateFolder row make the folder get created. Per-user folders may also get a RemoveFile row
    /// through IsUserPart.
    /// </summary>
    protected void AddEmptyFolder(string directoryId, string directoryParent, string defaultDir, string fullPath,
                                  bool perUser, bool isMsiDir)
    {
      var directoryIdI = new Identifier(directoryId);
      if (Keys.Contains(directoryIdI))
        directoryIdI = NewUniqueKey(directoryId);
      var directoryParentI = !string.IsNullOrEmpty(directoryParent)
                               ? new Identifier(directoryParent)
                               : Identifier.NULL;
      var defDir = new DefaultDir(defaultDir);
      if (directoryIdI != Identifier.TARGETDIR && directoryParentI == Identifier.NULL)
      {
        directoryParentI = Identifier.TARGETDIR;
      }
      var dirRecord = new DirectoryRecord(directoryIdI, directoryParentI, defDir, fullPath, perUser, directoryId, isMsiDir);
      this[directoryIdI] = dirRecord;

      // AddCreateDir receives both the requested id and the possibly renamed key.
      Identifier componentIdI = DB.Component.AddCreateDir(directoryId, directoryIdI, new Identifier(""), perUser);
      DB.CreateFolder.AddRecord(directoryIdI, componentIdI);

      IsUserPart(directoryId, perUser, null);
    }

    /// <summary>
    /// A per-user DirInfo with no files gets a RemoveFile row named and keyed by its DirectoryId,
    /// unless the template lists it as an msi_dir or the profile excludes user folders.
    /// </summary>
    private static void IsUserPart(DirInfo dirInfo)
    {
      string uniqueKey = dirInfo.DirectoryId;
      if (dirInfo.PerUser)
      {
        if ((dirInfo.Files == null)
         || (dirInfo.Files != null && dirInfo.Files.Count() == 0))
        {
          if (SystemData.MsiTemplate.Descendants("msi_dir")
              .Where(dir => dir.Attribute("Directory_id").Value == uniqueKey)
              .Count() > 0)
            return;
          if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
            DB.RemoveFile.AddRecord(uniqueKey, null, uniqueKey);
        }
      }
    }

    /// <summary>
    /// For per-user directories not flagged SubDir, adds a RemoveFile row when no component sits in
    /// the directory or no file belongs to the component looked up by the directory id. The first
    /// directory found among the template's msi_dir entries ends the whole method, so later
    /// directories are not visited.
    /// </summary>
    public static void IsUserPartNoSubs()
    {
      var userPart = from dir in DB.Directory.Values
                     where !dir.SubDir && dir.UnderUser
                     select dir;

      foreach (var dir in userPart)
      {
        var dirId = dir.DirectoryId;
        if (!DB.Component.Values.Any(row => row.Directory == dirId) || (!DB.File.Values.Any(file => file.Component_ == DB.Component[dirId].Component)))
        {
          var uniqueKey = dirId.ToString();
          if (SystemData.MsiTemplate.Descendants("msi_dir")
              .Any(row => row.Attribute("Directory_id").Value == uniqueKey))
            return;
          if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
            DB.RemoveFile.AddRecord(uniqueKey, null, uniqueKey);
        }
      }
    }

    /// <summary>
    /// String overload of the same rule; files that are null or empty both count as no files.
    /// </summary>
    public static void IsUserPart(string directoryId, bool perUser, IEnumerable<FileInfo> files = null)
    {
      string uniqueKey = directoryId;
      if (perUser)
      {
        if ((files == null)
         || (files != null && files.Count() == 0))
        {
          if (SystemData.MsiTemplate.Descendants("msi_dir")
              .Where(dir => dir.Attribute("Directory_id").Value == uniqueKey)
              .Count() > 0)
            return;
          if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
            DB.RemoveFile.AddRecord(uniqueKey, null, uniqueKey);
        }
      }
    }

    /// <summary>
    /// Adds one directory record from a DirInfo. Custom directories go to AddCustomDir and return
    /// NULL, and an existing TARGETDIR is returned as it is. Otherwise the id is replaced with a
    /// unique key when it clashes with a directory, an existing property, or a diff-model property
    /// applied to this package.
    /// </summary>
    public Identifier AddDir(DirInfo dirInfo)
    {
      Logger.Log(LogLevel.INFO, "Adding directory " + dirInfo.Path);
      if (dirInfo.IsCustomDir)
      {
        AddCustomDir(dirInfo);
        return Identifier.NULL;
      }

      var uniqueKey = new Identifier(dirInfo.DirectoryId);
      if (Keys.Contains(uniqueKey) && uniqueKey == Identifier.TARGETDIR)
        return Identifier.TARGETDIR;
      if (Keys.Contains(uniqueKey) || DB.Property.ContainsKey(uniqueKey) ||
          (GeneralConfiguration.DiffFileModel != null &&
           GeneralConfiguration.DiffFileModel.AppSettings.Properties.Any(
             found => found.Name == uniqueKey.ToString() && found.IsApplyedToCurrentPackage())))
        uniqueKey = NewUniqueKey(dirInfo.DirectoryId);

      // Drive-style ids, where everything after the first character is "DRIVE" (e.g. "DDRIVE"),
      // whose Path starts with a drive and whose property is not set yet, get a Property row, a
      // custom action that sets the directory from that property, and a free sequence number after
      // CostFinalize.
      if (dirInfo.DirectoryId.Contains("DRIVE") &&
          dirInfo.DirectoryId.Substring(1).CompareTo("DRIVE") == 0 &&
          DriveRe.Match(dirInfo.Path).Success &&
          !DB.Property.ContainsKey(new Identifier(dirInfo.PropertyName)))
      {
        DB.Property.AddRecord(new Identifier(dirInfo.PropertyName), dirInfo.PropertyValue);
        DB.CustomAction.AddRecord("CA_Set_" + dirInfo.DirectoryId,
                                  35, new Identifier(dirInfo.DirectoryId),
                                  ('[' + dirInfo.PropertyName + ']'));

        int? seq = DB.InstallExecuteSequence[CostFinalizeCustomActionKey].Sequence + 1;

        bool found = false;

        do
        {
          var instSeq = seq;
          var instances = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == instSeq);
          if (instances != null && instances.Count() > 0)
          {
            seq = seq + 1;
          }
          else
          {
            found = true;
          }
        } while (!found);

        DB.InstallExecuteSequence.AddRecord("CA_Set_" + dirInfo.DirectoryId, "Not REMOVE~=\"ALL\"", seq);
      }

      Identifier parentKey = string.IsNullOrEmpty(dirInfo.DirectoryParent)
                               ? Identifier.NULL
                               : new Identifier(dirInfo.DirectoryParent);

      CustomActionStruct customAction = new CustomActionStruct();

      // The custom action is copied only when it has an Action name; otherwise the record gets an
      // empty struct.
      if (!string.IsNullOrEmpty(dirInfo.DirCustomAction.Action))
      {
        customAction.Action = dirInfo.DirCustomAction.Action;
        customAction.Condition = dirInfo.DirCustomAction.Condition;
        customAction.Sequence = dirInfo.DirCustomAction.Sequence;
        customAction.Source = dirInfo.DirCustomAction.Source;
        customAction.Target = dirInfo.DirCustomAction.Target;
        customAction.Type = dirInfo.DirCustomAction.Type;
      }

      // Every record other than TARGETDIR that has no parent is placed under TARGETDIR.
      if (uniqueKey != Identifier.TARGETDIR && parentKey == Identifier.NULL)
      {
        parentKey = Identifier.TARGETDIR;
      }

      var dirRecord =
        new DirectoryRecord(uniqueKey, parentKey, new DefaultDir(dirInfo.DefDir), dirInfo.Path, dirInfo.PerUser, dirInfo.DirectoryId, customAction, dirInfo.CompAttr, dirInfo.IsMsiDir);

      this[uniqueKey] = dirRecord;

      // The RemoveFile check uses the original DirectoryId, not a renamed key.
      IsUserPart(dirInfo);

      if (dirInfo.Files != null && dirInfo.Files.Any())
        DB.File.AddFiles(
          dirInfo.Files,
          uniqueKey);

      return uniqueKey;
    }

    /// <summary>
    /// Works on the set directory (SetId) rather than DirectoryId. The set record is created when
    /// it is missing; when it exists and DirectoryId equals SetId, its custom action and component
    /// attribute are overwritten. Files are then added under SetId with the DirInfo path. SetId is
    /// returned even when nothing was created.
    /// </summary>
    public Identifier AddDirNoSubs(DirInfo dirInfo)
    {
      if (dirInfo.IsCustomDir)
      {
        AddCustomDir(dirInfo);
        return Identifier.NULL;
      }

      var setId = new Identifier(dirInfo.SetId);

      var nonExistent = Keys.Contains(setId) == false;
      var setExistent = dirInfo.DirectoryId.CompareTo(dirInfo.SetId) == 0 ? true : false;

      if (nonExistent || setExistent)
      {
        var parentSetKey = string.IsNullOrEmpty(dirInfo.SetParent)
                             ? Identifier.NULL
                             : new Identifier(dirInfo.SetParent);

        var actionToPerform = new CustomActionStruct();

        if (!string.IsNullOrEmpty(dirInfo.DirCustomAction.Action))
        {
          actionToPerform.Action = dirInfo.DirCustomAction.Action;
          actionToPerform.Condition = dirInfo.DirCustomAction.Condition;
          actionToPerform.Sequence = dirInfo.DirCustomAction.Sequence;
          actionToPerform.Source = dirInfo.DirCustomAction.Source;
          actionToPerform.Target = dirInfo.DirCustomAction.Target;
          actionToPerform.Type = dirInfo.DirCustomAction.Type;
        }

        // A new set record defaults to parent TARGETDIR when no set parent is given, unless it is
        // TARGETDIR itself.
        if (nonExistent)
        {
          if (setId != Identifier.TARGETDIR && parentSetKey == Identifier.NULL)
          {
            parentSetKey = Identifier.TARGETDIR;
          }

          var setRecord = new DirectoryRecord(setId, parentSetKey,
            new DefaultDir(dirInfo.SetDefDir), dirInfo.SetPath, dirInfo.PerUser, dirInfo.SetId, actionToPerform, dirInfo.CompAttr, false, dirInfo.IsMsiDir);

          this[setId] = setRecord;
        }
        else
        {
          this[setId].CustomAction = actionToPerform;
          this[setId].ComponentAttribute = dirInfo.CompAttr;
        }
      }

      if (dirInfo.Files != null && dirInfo.Files.Count() > 0)
      {
        // Assembly checking is forced on for the file add when MsiAssemblyOn is "1", and the
        // profile's previous setting is put back afterwards; there is no finally, so an exception
        // from AddFilesNoSubs skips the restore.
        var currentSetting = ProfileConfiguration.CurrentProfile.IsCheckForAssemblies;
        if (dirInfo.MsiAssemblyOn.CompareTo("1") == 0)
        {
          ProfileConfiguration.CurrentProfile.IsCheckForAssemblies = true;
        }
        DB.File.AddFilesNoSubs(
          dirInfo.Files,
          setId,
          dirInfo.Path);
        ProfileConfiguration.CurrentProfile.IsCheckForAssemblies = currentSetting;
      }

      return setId;
    }

    /// <summary>
    /// Добавляет директорию в таблицу Directory.idt
    /// </summary>
    /// <param name="directoryId">Уникальный идентификатор директории</param>
    /// <param name="directoryParent">Родительская директория (null, если директория в TARGETDIR)</param>
    /// <param name="defDir">Полный путь до папки</param>
    /// <param name="path"></param>
    /// <param name="perUser"></param>
    /// <param name="propertyName">Свойство</param>
    /// <param name="propertyValue">Значение этого свойства</param>
    /// <param name="files">Добавляемые файлы</param>
    ///<param name="customAction">The optional CustomAction for this dir</param>
    /// <returns></returns>
    public Identifier AddDir(string directoryId, string directoryParent, string defDir, string path,
      bool perUser, string propertyName, string propertyValue, IEnumerable<FileInfo> files, CustomActionStruct customAction, int componentAttribute, bool isMsiDir)
    {
      // Same as the DirInfo overload, except that the key is renamed only on a Directory table
      // clash and TARGETDIR is not special-cased. It returns the key actually used.
      var directoryIdI = new Identifier(directoryId);

      if (Keys.Contains(directoryIdI))
        directoryIdI = NewUniqueKey(directoryId);

      if (directoryId.Contains("DRIVE") &&
          directoryId.Substring(1).CompareTo("DRIVE") == 0 &&
          DriveRe.Match(path).Success
          && !DB.Property.ContainsKey(new Identifier(propertyName)))
      {
        DB.Property.AddRecord(new Identifier(propertyName), propertyValue);
        DB.CustomAction.AddRecord("CA_Set_" + directoryId,
                                  35, directoryIdI,
                                  ('[' + propertyName + ']'));

        int? seq = DB.InstallExecuteSequence[CostFinalizeCustomActionKey].Sequence + 1;

        bool found = false;

        do
        {
          var instSeq = seq;
          var instances = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == instSeq);
          if (instances != null && instances.Count() > 0)
          {
            seq = seq + 1;
          }
          else
          {
            found = true;
          }
        } while (!found);

        DB.InstallExecuteSequence.AddRecord("CA_Set_" + directoryId, "Not REMOVE~=\"ALL\"", seq);
      }

      Identifier parentKey = string.IsNullOrEmpty(directoryParent)
                               ? Identifier.NULL
                               : new Identifier(directoryParent);

      CustomActionStruct customActionToPerform = new CustomActionStruct();

      // The caller's struct is taken as a whole when it has an Action name.
      if (!string.IsNullOrEmpty(customAction.Action))
      {
        customActionToPerform = customAction;
      }

      if (directoryIdI != Identifier.TARGETDIR && parentKey == Identifier.NULL)
      {
        parentKey = Identifier.TARGETDIR;
      }

      var dirRecord =
        new DirectoryRecord(directoryIdI, parentKey, new DefaultDir(defDir), path, perUser, directoryId, customActionToPerform, componentAttribute,isMsiDir);

      this[directoryIdI] = dirRecord;

      IsUserPart(directoryId, perUser, files);

      return directoryIdI;
    }

    /// <summary>
    /// For each directory with a custom action that is actually used by a live component, IniFile,
    /// subdirectory, RemoveFile or RemoveIniFile row, adds the action and places it in
    /// InstallExecuteSequence. Sequence holds a direction letter, then one more character, then the
    /// anchor action name; e.g. "B_InstallFiles" searches down from InstallFiles.
    /// </summary>
    public void AddCustomActions()
    {
      if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
        return;

      var hasCustomActions = from dir in DB.Directory.Values
                             where !string.IsNullOrEmpty(dir.CustomAction.Action)
                             select dir;

      if (hasCustomActions.Count() > 0)
      {
        foreach (var dirAction in hasCustomActions)
        {
          var parentId = dirAction.DirectoryId;
          var createComp = DB.Component.Values.Any(comp => comp.PersistAction != RecordAction.Removed && comp.Directory == parentId);
          var createIni = DB.IniFile.Values.Any(ini => ini.PersistAction != RecordAction.Removed && ini.DirProperty == parentId);
          var createDir = DB.Directory.Values.Any(subdir => subdir.PersistAction != RecordAction.Removed && subdir.Directory_Parent == parentId);
          var removeFile = DB.RemoveFile.Values.Any(remfile => remfile.PersistAction != RecordAction.Removed && remfile.DirProperty == parentId);
          var removeIni = DB.RemoveIniFile.Values.Any(remini => remini.PersistAction != RecordAction.Removed && remini.DirProperty == parentId);

          if (createComp || createIni || createDir || removeFile || removeIni)
          {
            DB.CustomAction.AddRecord(dirAction.CustomAction.Action, (int)Convert.ToInt16(dirAction.CustomAction.Type), dirAction.CustomAction.Source, dirAction.CustomAction.Target);
            string actBase = dirAction.CustomAction.Sequence.Substring(2);
            bool numberUp = dirAction.CustomAction.Sequence.Substring(0, 1) == "A";

            var activations = DB.InstallExecuteSequence.Values.Where(inst => inst.Action.ToString() == actBase).ToList();


            // When the anchor action is not in the sequence, the search starts at 999 for
            // CostFinalize and at 401 otherwise; when it is present, it starts at the anchor's own
            // number, or 0 if that is null.
            int seq = actBase.Equals(CostFinalizeCustomActionKey, StringComparison.Ordinal) ? 999 : 401;

            if (activations.Any())
            {
              InstallExecuteSequenceRecord fact = activations.FirstOrDefault();
              if (fact != null)
              {
                seq = fact.Sequence.HasValue ? fact.Sequence.Value : 0;
              }
            }

            // Moves one step at a time in the chosen direction until a free number is found; e.g.
            // anchor at 1000, searching up, with 1001 taken, gives 1002.
            bool found = false;
            do
            {
              var instSeq = seq;
              var instances = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == instSeq);
              if (instances != null && instances.Count() > 0)
              {
                if (numberUp)
                  seq++;
                else
                  seq--;
              }
              else
              {
                found = true;
              }
            } while (!found);

            DB.InstallExecuteSequence.AddRecord(dirAction.CustomAction.Action, dirAction.CustomAction.Condition, seq);
          }
        }
      }
    }

    #region private mehods

    /// <summary>
    /// When the target configuration is loaded, looks up a custom directory by full path (ignoring
    /// case) and its template definition by id, then creates a record with the template's parent
    /// and DefaultDir and the configured path. Missing parents are added first through
    /// TryAddCustomDirByID. Returns null when any lookup fails.
    /// </summary>
    public DirectoryRecord TryAddCustomDirByPath(string dirPath)
    {
      if (!TargetConfig.IsLoaded)
        return null;
      var currentDir =
        TargetConfig.MachineConfig.CustomDirectories.FirstOrDefault(
          directory => directory.FullPath.Equals(dirPath, StringComparison.InvariantCultureIgnoreCase));
      if (currentDir == null)
        return null;
      var msiDir =
        GeneralConfiguration.MSITemplate.MsiDirectories.FirstOrDefault(
          directory => directory.DirectoryID.Equals(currentDir.DirId, StringComparison.InvariantCulture));

      if (msiDir == null)
        return null;

      var newDirectory = new DirectoryRecord(msiDir.DirectoryID, msiDir.DirectoryParent,
                                             new DefaultDir(msiDir.DefaultDir));

      // Recursion up the parent chain stops at a parent that already exists or at a failed lookup;
      // in the second case the child is stored anyway.
      if (!Keys.Contains(new Identifier(msiDir.DirectoryParent)))
        TryAddCustomDirByID(msiDir.DirectoryParent);

      newDirectory.Path = currentDir.FullPath;

      this[new Identifier(msiDir.DirectoryID)] = newDirectory;

      return newDirectory;
    }

    /// <summary>
    /// Same as TryAddCustomDirByPath but looks up the custom directory by id, with a case-sensitive
    /// match.
    /// </summary>
    private DirectoryRecord TryAddCustomDirByID(string dirID)
    {
      if (!TargetConfig.IsLoaded)
        return null;
      var currentDir = TargetConfig.MachineConfig.CustomDirectories.FirstOrDefault(
        directory => directory.DirId.Equals(dirID, StringComparison.InvariantCulture));
      if (currentDir == null)
        return null;
      var msiDir =
        GeneralConfiguration.MSITemplate.MsiDirectories.FirstOrDefault(
          directory => directory.DirectoryID.Equals(currentDir.DirId, StringComparison.InvariantCulture));

      if (msiDir == null)
        return null;

      var newDirectory = new DirectoryRecord(msiDir.DirectoryID, msiDir.DirectoryParent,
                                             new DefaultDir(msiDir.DefaultDir));
      if (!Keys.Contains(new Identifier(msiDir.DirectoryParent)))
        TryAddCustomDirByID(msiDir.DirectoryParent);
      newDirectory.Path = currentDir.FullPath;

      this[new Identifier(msiDir.DirectoryID)] = newDirectory;

      return newDirectory;
    }

    #endregion

    /// <summary>
    /// Получает аттрибут директории
    /// </summary>
    /// <param name="dirId">ID директории</param>
    /// <returns>Атрибут директории</returns>
    public ComponentAttributes GetComponentAttribute(Identifier dirId)
    {
      // TARGETDIR returns no attributes and is created with a system-drive path if it is missing.
      // Per-user directories get LocalOnly and drop Permanent and NeverOverwrite; other
      // directories keep those two bits. SharedDllRefCount is kept in both cases; e.g.
      // Permanent|SharedDllRefCount on a per-user directory gives LocalOnly|SharedDllRefCount.
      ComponentAttributes uAttribute = 0;

      if (dirId == Identifier.TARGETDIR)
      {
        if (!ContainsKey(dirId))
        {
          DirectoryRecord dirSource =
            new DirectoryRecord(Identifier.TARGETDIR, Identifier.NULL,
                                new DefaultDir("SOURCEDIR"), EnvironmentVariables.TryToExpandEnvVar("%SystemDrive%\\"), false, Identifier.TARGETDIR.ToString(), new CustomActionStruct(), 0, true);
          this[Identifier.TARGETDIR] = dirSource;
        }
        return uAttribute;
      }

      int attr = this[dirId] != null ? this[dirId].ComponentAttribute : 0;
      if (IsPerUser(dirId))
        uAttribute = ComponentAttributes.LocalOnly;
      else
      {
        if ((attr & (int)ComponentAttributes.Permanent) == (int)ComponentAttributes.Permanent)
          uAttribute |= ComponentAttributes.Permanent;
        if ((attr & (int)ComponentAttributes.NeverOverwrite) == (int)ComponentAttributes.NeverOverwrite)
          uAttribute |= ComponentAttributes.NeverOverwrite;
      }
      if ((attr & (int)ComponentAttributes.SharedDllRefCount) == (int)ComponentAttributes.SharedDllRefCount)
        uAttribute |= ComponentAttributes.SharedDllRefCount;

      return uAttribute;
    }

    /// <summary>
    /// Корректирует поле directory в таблице RemoveFile для пользовательских директорий
    /// </summary>
    protected void UserPartDirsToRemove()
    {
      // Runs only when the AddFiles option is applied. Each per-user directory without a
      // RemoveFile row gets one named by DirRealName, except names that are SystemFolders enum
      // members or when the profile excludes user folders.
      if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
        return;

      IEnumerable<DirectoryRecord> userDirs =
        from dir in Values
        where dir.UnderUser
        select dir;

      foreach (DirectoryRecord userDir in userDirs)
      {
        Identifier userDirId = userDir.DirectoryId;

        if (DB.RemoveFile.Values.Where(row => row.DirProperty == userDirId).Count() <= 0)
        {
          string userDirName = userDir.DirRealName;
          var userDirEnum = Enum.GetNames(typeof(SystemFolders));
          if (userDirEnum.Contains(userDirName))
            continue;

          if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
            DB.RemoveFile.AddRecord(userDirName, null, userDirId);
        }
      }
    }

    /// <summary>
    /// Resolves a path to a directory id, creating records as needed. It starts from the record
    /// whose AllPaths entry is the longest textual prefix of the path, then walks the remaining
    /// segments: drive segments match a record's Path or get a new DRIVE record, and other segments
    /// match a child by full path or get a new child. Example: "C:\Program Files\App" with an
    /// existing "C:\Program Files" creates App under it and returns App's key.
    /// </summary>
    public Identifier AddVirtDir(string path)
    {
      Identifier Result = Identifier.NULL;
      Identifier ParentKey = Identifier.NULL;
      string fullPathCheck = "";
      List<DirIdPath> existingPaths = new List<DirIdPath>();
      foreach (var dir in this.Values)
      {
        foreach (var item in dir.AllPaths)
        {
          if (path.StartsWith(item, StringComparison.OrdinalIgnoreCase))
          {
            existingPaths.Add(new DirIdPath { Id = dir.DirectoryId, Path = item });
          }
        }
      }
      if (existingPaths.Any())
      {
        var itemToUse = existingPaths.Select(item => new { item, maxLength = existingPaths.Max(i => i.Path.Length) }).Where(a => a.item.Path.Length == a.maxLength).Select(a => a.item).FirstOrDefault();
        Result = itemToUse.Id;
        ParentKey = itemToUse.Id;
        // The matched prefix is removed, leaving relative segments; fullPathCheck starts from the
        // prefix in lower case.
        path = path.Replace(itemToUse.Path, string.Empty).TrimStart("\\".ToCharArray());
        fullPathCheck = itemToUse.Path.ToLower();
      }
      char[] separators = "\\".ToCharArray();
      string[] dirs = path.Split(separators, StringSplitOptions.RemoveEmptyEntries);
      foreach (string dirP in dirs)
      {
        bool found = false;
        // A drive segment "C:" becomes "c:\" so it can be compared with lower-cased record paths.
        string dir = dirP.EndsWith(":") ? dirP + '\\' : dirP;
        dir = dir.ToLower();
        if (string.IsNullOrEmpty(fullPathCheck))
        {
          fullPathCheck = dir;
        }
        else
          fullPathCheck = ZlpPathHelper.Combine(fullPathCheck, dir);

        if (dirP.EndsWith(":"))
        {
          foreach (DirectoryRecord dirRecord in this.Values)
          {
            string dpath = dirRecord.Path.ToLower();
            if (dir.CompareTo(dpath) == 0)
            {
              ParentKey = dirRecord.DirectoryId;
              found = true;
              break;
            }
          }
          if (!found)
          {
            // For "D:", the directory id is "DDRIVE" and the property is "D_DRIVE" with value
            // "D:\". The property, custom action and sequence row are added only when that
            // property is absent, but a new directory record is created under TARGETDIR every
            // time.
            string dirDRIVE = dirP.Substring(0, 1) + "DRIVE";
            string dirROOTDRIVE = dirP.Substring(0, 1) + "_DRIVE";
            ParentKey = NewUniqueKey(dirDRIVE);
            if (!DB.Property.ContainsKey(new Identifier(dirROOTDRIVE)))
            {
              DB.Property.AddRecord(new Identifier(dirROOTDRIVE), dirP + '\\');
              DB.CustomAction.AddRecord("CA_Set_" + dirDRIVE,
                                        35, new Identifier(dirDRIVE),
                                        ('[' + dirROOTDRIVE + ']'));

              int? seq = DB.InstallExecuteSequence[CostFinalizeCustomActionKey].Sequence + 1;

              bool foundSeq = false;

              do
              {
                var instSeq = seq;
                var instances = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == instSeq);
                if (instances != null && instances.Count() > 0)
                {
                  seq = seq + 1;
                }
                else
                {
                  foundSeq = true;
                }
              } while (!foundSeq);

              DB.InstallExecuteSequence.AddRecord("CA_Set_" + dirDRIVE, "Not REMOVE~=\"ALL\"", seq);
            }
            DirectoryRecord dirRecord =
              new DirectoryRecord(ParentKey, Identifier.TARGETDIR,
                new DefaultDir(dirDRIVE), dirP + '\\', false, dirDRIVE, new CustomActionStruct(), 0, false);
            this[ParentKey] = dirRecord;
          }
          Result = ParentKey;
          continue;
        }
        else
        {
          // Only children of the current parent are checked, and a child matches when its stored
          // Path equals the accumulated lower-case path.
          foreach (DirectoryRecord dirRecord in this.Values.Where(d => d.Directory_Parent == ParentKey))
          {
            string dpath = dirRecord.Path.ToLower();
            if (fullPathCheck.CompareTo(dpath) == 0)
            {
              ParentKey = dirRecord.DirectoryId;
              found = true;
              break;
            }
          }
          Result = ParentKey;
          if (!found)
          {
            var directoryKey = NewUniqueKey(dirP);
            var defaultDir = dirP.GetComplexDirectoryName(ParentKey);
            // ParentKey is still NULL only when no prefix matched and the first segment is not a
            // drive; the new record is then placed under TARGETDIR.
            if (directoryKey != Identifier.TARGETDIR && ParentKey == Identifier.NULL)
            {
              ParentKey = Identifier.TARGETDIR;
            }

            // New records store the accumulated path in lower case, which is what later segment
            // lookups compare against.
            var newDir = new DirectoryRecord(directoryKey, ParentKey, defaultDir, fullPathCheck, false, dirP, new CustomActionStruct(), 0, false);

            this[directoryKey] = newDir;

            ParentKey = directoryKey;

            Result = ParentKey;
          }
        }
      }
      return Result;
    }


    /// <summary>
    /// Adds INSTALLDIR under the given parent with DefaultDir "." (the parent's location) and
    /// copies the parent's Path, which requires the parent to exist. Returns false when the
    /// AddFiles option is off or INSTALLDIR already exists.
    /// </summary>
    public bool AddInstallDir(Identifier parent)
    {
      if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
        return false;
      if (this.ContainsKey(Identifier.INSTALLDIR))
        return false;
      var directoryRecord =
      new DirectoryRecord(Identifier.INSTALLDIR, parent,
        new DefaultDir("."));
      directoryRecord.Path = this[parent].Path;
      this[Identifier.INSTALLDIR] = directoryRecord;
      return true;
    }

    /// <summary>
    /// Hands the DirInfo to a parser made for its DirectoryId; nothing happens when the option is
    /// off, no factory is set, or the factory returns null.
    /// </summary>
    private void AddCustomDir(DirInfo dirInfo)
    {
      if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
        return;
      if (_customDirParserFactory != null)
      {
        var customDirParser = _customDirParserFactory.Create(dirInfo.DirectoryId);
        customDirParser?.Parse(dirInfo);
      }
    }


    /// <summary>
    /// The derived strategy fills the table first; cabinet creation on the Media table starts only
    /// for packages that are not transforms.
    /// </summary>
    public void Parse(XDocument document)
    {
      OnParse(document);

      if (DB.PackageType != PackageType.Mst)
        DB.Media.StartCreateCab();
    }

    protected abstract void OnParse(XDocument document);

    /// <summary>
    /// A record id paired with one of its AllPaths entries that prefixes the path being resolved;
    /// AddVirtDir keeps the pair with the longest path.
    /// </summary>
    private class DirIdPath
    {
      public Identifier Id { get; set; }
      public string Path { get; set; }
    }
  }
}
