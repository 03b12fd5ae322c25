/*
 * Models one row of the MSI File table and writes it to an open MSI database. One constructor
 * takes column values that are already known; the other reads them from a file on disk, preferring
 * the CpPath copy when one is given, and fills size, version, language, attributes, lock state and
 * the binary and 64-bit flags. UpdateCompressedAttributes recomputes the compression bits when
 * PersistAction is set to ADD, and also when a scanned file is built for a transform (Mst)
 * package. WriteToMSIDB then maps the properties to columns, and passes PersistAction on only for
 * a transform package.
 */
using System;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Helpers;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using MsiGenerator.Configuration;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.Utils;
using Version = MSILayer.ColumnDataTypes.Version;
using FileAttributes = VALVINEX.Common.MsiDllWrapper.FileAttributes;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// Record in "File"
    /// </summary>
    class FileRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Backing field for PersistAction, so the setter can run the ADD side effect after storing
        /// the value.
        /// </summary>
        private RecordAction persistAction;

        #region properties
        [NotNullable]
        public Identifier File { get; set; }
        [NotNullable]
        public Identifier Component_ { get; set; }
        [NotNullable]
        public Filename FileName { get; set; }
        [NotNullable]
        public long FileSize { get; set; }
        /// <summary>
        /// The scanning constructor sets an empty Version, not null, for files that are not Win32
        /// executables; WriteToMSIDB still guards against null.
        /// </summary>
        public Version Version { get; set; }
        public string Language { get; set; }
        public FileAttributes Attributes { get; set; }
        [NotNullable]
        public int Sequence { get; set; }
        /// <summary>
        /// Путь до файла в инсталляте
        /// </summary>
        public string SetPath { get; set; }

        /// <summary>
        /// Путь до файла в снапшоте или путь до файла в кэше компилятора
        /// если файл уже был обработан и присутствует кэше
        /// </summary>
        public string CpPath { get; set; }

        /// <summary>
        /// Отметка о том что файл (после снимка) есть в системе
        /// </summary>
        public bool IsExists { get; set; }

        /// <summary>
        /// Set only by the scanning constructor from CheckIfFileIsBeingUsed, so it is also true
        /// when the file could not be opened for any other reason.
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// True when the file name and lowercase extension match the "binary" pattern in
        /// SnapshotConfiguration.
        /// </summary>
        public bool IsBinary { get; set; }
        /// <summary>
        /// For scanned files it is set only for binaries whose PE machine type is IA64 or AMD64;
        /// the other constructor takes it as an argument.
        /// </summary>
        public bool IsX64 { get; set; }
        public bool IsNotInCab { get; set; }

        public override RecordAction PersistAction
        {
            get
            {
                return persistAction;
            }
            set
            {
                persistAction = value;
                // Assigning ADD re-derives the Compressed and NonCompressed bits from the current
                // Attributes, so Attributes must already hold its value before PersistAction is
                // set.
                if (persistAction == RecordAction.ADD)
                {
                    UpdateCompressedAttributes();
                }
            }
        }
        #endregion

        #region constructor

        /// <summary>
        /// Tests the extension, ignoring case, against six executable-image extensions: "Tool.DLL"
        /// gives true, and "readme" with no extension gives false. The scanning constructor reads
        /// version and language resources only when this is true.
        /// </summary>
        public static bool IsWin32Exec(string name)
        {
            var ext = ZlpPathHelper.GetExtension(name);
            return (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".ocx", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".cpl", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".rll", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".sys", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Specified file without snapshot(for components that not changed)
        /// </summary>
        /// <param name="state"></param>
        public FileRecord(Identifier fileId, Identifier componentId, string fileName, long size,
                          string version, string language, short attribute, int sequence,
                          string setupPath, RecordAction state, bool isX64 = false)
        {
            File = fileId;
            Component_ = componentId;
            // The second Filename argument is false only for a record that is being removed.
            FileName = new Filename(fileName, state != RecordAction.REMOVE);
            FileSize = size;
            Version = new Version(version);
            Language = language;
            Attributes = (FileAttributes)attribute;
            Sequence = sequence;
            IsExists = false;
            // Set after Attributes so that an ADD state adjusts the compression bits of the
            // attribute value passed in.
            PersistAction = state;
			SetPath = setupPath;
            IsX64 = isX64;
            var ext = ZlpPathHelper.GetExtension(setupPath);
            // Without an extension the binary check is skipped and IsBinary stays false.
            if (string.IsNullOrEmpty(ext))
            {
                return;
            }
            if (SnapshotConfiguration.CheckFileRegExp("binary", FileSystemHelper.GetFileNameWithoutExtension(setupPath), ext.ToLowerInvariant()))
            {
                IsBinary = true;
            }
        }
        /// <summary>
        /// Файл отсканированный из снапшота
        /// </summary>
        public FileRecord(Identifier file, Identifier component,Identifier directory, 
                          string path, int sequence, string cp, Filename complexName = null)
        {
            File = file;
            Component_ = component;
            Sequence = sequence;
            IsBinary = false;
            IsX64 = false;
            CpPath = cp;
            // Size, version, language and attributes are read from the cached copy when cp is
            // given, and from path otherwise; the name and SetPath always come from path.
            var info = cp == null ? new FileInfoWrapper(path) : new FileInfoWrapper(cp);
            var fileName = FileSystemHelper.GetFileNameWithoutExtension(path)??string.Empty;
            var isWin32Exec = IsWin32Exec(path);
            // When no complexName is supplied, one is built from the file name in path and the
            // directory identifier.
            FileName = complexName ?? ShortNamesHelper.GetComplexFileName(ZlpPathHelper.GetFileNameFromFilePath(path) ?? string.Empty, (string) directory);
            SetPath = path;
            IsExists = true;            
            if (info.Exists)
            {
                FileSize = info.Length;
                var srcPath = cp ?? path;
                if (isWin32Exec)
                {
                    Version = new Version(FileInfoWinAPI.GetFileVersion(srcPath));
                    Language = FileInfoWinAPI.GetFileLanguageLCIDString(srcPath);
                }
                else
                {
                    Version = new Version(string.Empty);
                    Language = string.Empty;
                }
                // For an Mst package, UpdateCompressedAttributes then replaces the Compressed and
                // NonCompressed bits that ConvertAttributes produced.
                Attributes = ConvertAttributes(info);
                if (GeneralConfiguration.PackageType == PackageType.Mst)
                {
                    UpdateCompressedAttributes();
                }
                IsLocked = CheckIfFileIsBeingUsed(srcPath);
                var ext = ZlpPathHelper.GetExtension(srcPath).ToLowerInvariant();
                // Files that are not binaries return here, leaving IsBinary and IsX64 false.
                if (!SnapshotConfiguration.CheckFileRegExp("binary", fileName, ext))
                    return;
                IsBinary = true;
                var machineType = Win32Api.GetDllMachineType(srcPath);
                IsX64 = machineType == Win32Api.MachineType.IMAGE_FILE_MACHINE_IA64 ||
                        machineType == Win32Api.MachineType.IMAGE_FILE_MACHINE_AMD64;
            }
            else 
            {
                // When info finds no file, IsExists stays true only if a file exists at cp.
                // FileSize then stays 0, and Version, Language and Attributes keep their defaults.
                if (!ZlpIOHelper.FileExists(cp))
                {
                IsExists = false;
                }
            }
        }
        #endregion
        #region methods
        public override string GetString()
        {
            // Joins file name, version and language; a null Version or Language adds nothing to
            // the string.
            return FileName.ToString() + Version + Language;
        }

        /// <summary>
        /// Builds one column descriptor per File table column, with File as the key, and hands them
        /// to DataHelper.SetData. A null Version or Language is written as an empty string.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var columns = new DataHelper.SqlConstructor[]
            {
                new DataHelper.SqlConstructor()
                {
                    Field = "File", IsKey = true, Type = "Str", Value = File.ToString()                    
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Component_", IsKey = false, Type = "Str", Value = Component_.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "FileName", IsKey = false, Type = "Str", Value = FileName.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "FileSize", IsKey = false, Type = "Num", Value = FileSize.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Version", IsKey = false, Type = "Str", Value = Version != null ? Version.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Language", IsKey = false, Type = "Str", Value = Language??string.Empty
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Attributes", IsKey = false, Type = "Num", Value = ((int)Attributes).ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Sequence", IsKey = false, Type = "Str", Value = Sequence.ToString()
                }
            };

            // Only a transform package passes PersistAction on to SetData; other packages use the
            // overload without it.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "File", columns, PersistAction);
            }
            return DataHelper.SetData(hDatabase, "File", columns);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", File, Component_);
        }


        /// <summary>
        /// Tries to open the existing file for reading and writing with no sharing allowed. Success
        /// gives false; any exception gives true, whether the cause is another open handle, a
        /// missing file or denied access.
        /// </summary>
        public bool CheckIfFileIsBeingUsed(string path)
        {
            System.IO.FileStream fs = null;
            try
            {
                fs = new System.IO.FileStream(ZlpIOHelper.CreateFileHandle(path, CreationDisposition.OpenExisting,
                    ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite,
                    ZetaLongPaths.Native.FileShare.None), System.IO.FileAccess.ReadWrite);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                // Closing the stream releases the handle, so the probe itself leaves the file
                // unlocked.
                if (fs != null)
                    fs.Close();
            }
        }

        #region private methods

        /// <summary>
        /// Clears both compression bits first. Then, for a transform package whose record is not
        /// being removed, it sets one of them when the compressed flag in ActualSummaryInfo differs
        /// from the current profile's cab settings. If ActualSummaryInfo is null or the package is
        /// not Mst, both bits stay cleared.
        /// </summary>
        private void UpdateCompressedAttributes()
        {
            FileAttributes newAttributes = Attributes;
            if (Attributes.HasFlag(FileAttributes.Compressed))
            {
                // XOR clears the bit here because HasFlag has just confirmed that it is set.
                newAttributes ^= FileAttributes.Compressed;
            }
            if (Attributes.HasFlag(FileAttributes.NonCompressed))
            {
                newAttributes ^= FileAttributes.NonCompressed;
            }
            // True when the profile puts files into either an internal or an external cab.
            var isExternalCab = ProfileConfiguration.CurrentProfile.IsCompress2InternalCab ||
                                ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab;
            if (GeneralConfiguration.PackageType == PackageType.Mst && PersistAction != RecordAction.REMOVE)
            {
                if (GeneralConfiguration.ActualSummaryInfo != null)
                {
                    if (GeneralConfiguration.ActualSummaryInfo.Compressed && !isExternalCab)
                    {
                        //sequence changed from compressed to uncompressed
                        newAttributes |= FileAttributes.NonCompressed;
                    }
                    if (!GeneralConfiguration.ActualSummaryInfo.Compressed && isExternalCab)
                    {
                        //sequence changed from uncompressed to compressed
                        newAttributes |= FileAttributes.Compressed;
                    }
                }
            }
            Attributes = newAttributes;
        }

        /// <summary>
        /// Maps file system attributes to MSI File attributes. A file larger than CabMaxSize gets
        /// only NonCompressed, so Hidden, ReadOnly and System are dropped. Otherwise attrs 0x3
        /// gives Hidden plus ReadOnly, and 0x4 alone gives System; other bits are ignored.
        /// </summary>
        private FileAttributes ConvertAttributes(FileInfoWrapper info)
        {
            var attrs = info.Attributes;
            var result = (FileAttributes)0;
            if ((ulong)info.Length > GeneralConfiguration.CabMaxSize)
            {
                result = FileAttributes.NonCompressed;
                return result;
            }            
            result |= (attrs & 0x2) != 0 ? FileAttributes.Hidden : (FileAttributes)0;
            result |= (attrs & 0x1) != 0 ? FileAttributes.ReadOnly : (FileAttributes)0;
            result |= (attrs & 0x4) != 0 ? FileAttributes.System : (FileAttributes)0;

            return result;
        }
        #endregion

        #endregion
    }
}
