/*
 * Represents one row of the MSI Directory table plus data kept only by this tool, and writes that
 * row into an open database. Each constructor stores the identifier, parent and DefaultDir, clears
 * ToRemove and registers the parent/identifier pair through ShortNamesHelper.AddNameToCounter, so
 * every record built adds one entry to that counter. Only DirectoryId, Directory_Parent and
 * DefaultDir reach the database. Path, UnderUser, DirRealName, CustomAction, ComponentAttribute,
 * SubDir, IsMsiDir, IsMsmDir and AllPaths stay in memory. WriteToMSIDB picks the persist flag from
 * the current package type held by DB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using static DataLayer.DataHelper;
using ZetaLongPaths;
using DataLayer;

namespace BusinessLayer.Tables.Core.Directory
{
    internal class DirectoryRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Shortest overload: Path, UnderUser, DirRealName and CustomAction keep their defaults,
        /// ComponentAttribute is 0, SubDir is true and IsMsiDir is false.
        /// </summary>
        public DirectoryRecord(Identifier directory, Identifier directoryParent, DefaultDir defaultDir)
        {
            DirectoryId = directory;
            Directory_Parent = directoryParent;
            DefaultDir = defaultDir;
            ToRemove = false;
            ComponentAttribute = 0;
            SubDir = true;
            IsMsiDir = false;
            // The registration happens in every overload, so even a record built only to be
            // inspected calls into the name counter.
            ShortNamesHelper.AddNameToCounter((string)directoryParent, (string)directory);
        }

        /// <summary>
        /// Adds the path, per-user flag and real name, while ComponentAttribute still defaults to 0
        /// and SubDir to true. CustomAction stays the default struct, whose string fields are all
        /// null.
        /// </summary>
        public DirectoryRecord(Identifier directory, Identifier directoryParent, DefaultDir defaultDir, string path, 
          bool isPerUser, string name, bool isMsiDir)
        {
            DirectoryId = directory;
            Directory_Parent = directoryParent;
            DefaultDir = defaultDir;
            ToRemove = false;
            Path = path;
            UnderUser = isPerUser;
            DirRealName = name;
            ComponentAttribute = 0;
            SubDir = true;
            IsMsiDir = isMsiDir;
            ShortNamesHelper.AddNameToCounter((string)directoryParent, (string)directory);
        }

        /// <summary>
        /// Also takes the custom action and component attribute, but SubDir is still forced to
        /// true; only the last overload lets a caller choose it.
        /// </summary>
        public DirectoryRecord(Identifier directory, Identifier directoryParent, DefaultDir defaultDir, string path,
          bool isPerUser, string name, CustomActionStruct ca, int compAttr, bool isMsiDir)
        {
            DirectoryId = directory;
            Directory_Parent = directoryParent;
            DefaultDir = defaultDir;
            ToRemove = false;
            Path = path;
            UnderUser = isPerUser;
            DirRealName = name;
            CustomAction = ca;
            ComponentAttribute = compAttr;
            SubDir = true;
            IsMsiDir = isMsiDir;
            ShortNamesHelper.AddNameToCounter((string)directoryParent, (string)directory);
        }

        public DirectoryRecord(Identifier directory, Identifier directoryParent, DefaultDir defaultDir, 
          string path, bool isPerUser, string name, CustomActionStruct ca, int compAttr, bool subDir, bool isMsiDir)
        {
            DirectoryId = directory;
            Directory_Parent = directoryParent;
            DefaultDir = defaultDir;
            ToRemove = false;
            Path = path;
            UnderUser = isPerUser;
            DirRealName = name;
            CustomAction = ca;
            ComponentAttribute = compAttr;
            SubDir = subDir;
            IsMsiDir = isMsiDir;
            ShortNamesHelper.AddNameToCounter((string)directoryParent, (string)directory);
        }

        #region Properties
        /// <summary>
        /// directory identifier; unique identifier, non-localized
        /// </summary>
        [NotNullable]
        public Identifier DirectoryId
        {
            get;
            set;
        }

        /// <summary>
        /// identifier of parent directory,
        /// directories can be linked into "directory tree"
        /// </summary>
        [NotNullable]
        public Identifier Directory_Parent
        {
            get;
            set;
        }

        /// <summary>
        /// full path of directory possibly with property names instead of directory names;
        /// first directory on path is its root
        /// </summary>
        public DefaultDir DefaultDir
        {
            get;
            set;
        }

        /// <summary>
        /// служебный атрибут
        /// </summary>
        public bool ToRemove
        {
            get;
            set;
        }

        /// <summary>
        /// No Wix attribute, служебный атрибут нужный для того чтобы показать элемнет структурного дерева
        /// как элемент поддеревки msm
        /// </summary>
        public bool IsMsmDir
        {
            get;
            set;
        }

        /// <summary>
        /// No Wix attribute, для кастомных папок
        /// </summary>
        public string Path
        {
            get;
            set;
        }

        public bool UnderUser
        {
            get;
            set;
        }

        public string DirRealName
        {
            get;
            set;
        }

        public CustomActionStruct CustomAction
        {
            get;
            set;
        }

        public int ComponentAttribute
        {
            get;
            set;
        }

        public bool SubDir
        {
            get;
            set;
        }

        public bool IsMsiDir
        {
            get;
            set;
        }

        /// <summary>
        /// Backing list; it stays null until the setter is used.
        /// </summary>
        List<string> allPaths;
        public List<string> AllPaths 
        { 
          get 
          { 
            // With nothing assigned, each get builds a new one-item list holding Path, which is
            // null after the shortest constructor. Items added to that returned list are therefore
            // not kept, so assign a list through the setter to keep extra paths.
            return allPaths == null ? new List<string>() {Path} : allPaths; 
          } 
          set 
          { 
            allPaths = value; 
          }
        }

        #endregion Properties

        /// <summary>
        /// Gives only the DefaultDir text, while ToString below lists all three columns.
        /// </summary>
        public override string GetString()
        {
            return DefaultDir.ToString();
        }

        /// <summary>
        /// Write directory to MSI
        /// </summary>
        /// <param name="hDatabase">MSI database where write directory</param>
        /// <returns>Write status</returns>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Directory is the key column. A null Directory_Parent is written as an empty string,
            // but DefaultDir is converted with no null check, so it must be set before writing.
            SqlConstructor[] sqlData =
            {
        new SqlConstructor { Field = "Directory", IsKey = true, Type= "Str", Value = DirectoryId.ToString() },
        new SqlConstructor { Field="Directory_Parent", IsKey=false, Type = "Str",
          Value = (Directory_Parent != null) ? Directory_Parent.ToString() : string.Empty },
        new SqlConstructor { Field = "DefaultDir", IsKey = false, Type = "Str", Value = DefaultDir.ToString() }
      };

            // A transform package uses the record's own persist action; other package types derive
            // the flag from whether the package type is not Msi.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Directory", sqlData, PersistAction);
            }
            else
            {
                return DataHelper.SetData(hDatabase, "Directory", sqlData, !(DB.PackageType == PackageType.Msi));
            }
        }

        /// <summary>
        /// Diagnostic text, for example "Directory:INSTALLDIR, Directory_Parent:TARGETDIR,
        /// DefaultDir:App"; a null parent prints as nothing.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Directory:{0}, Directory_Parent:{1}, DefaultDir:{2}", DirectoryId, Directory_Parent, DefaultDir);
        }
    }
}
