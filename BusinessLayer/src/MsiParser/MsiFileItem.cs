/*
 * Holds one file record of an installer package: ids, component, directory, name, size, version,
 * language and attribute flags, all fixed once constructed. One constructor takes table values
 * with a directory object, and the other takes a single full path and splits it into directory
 * text and file name. MsiFullPath prefers the directory object's path, then the directory text,
 * and otherwise returns empty.
 */
using System;
using BusinessLayer.MsiParser.Interfaces;
using ZetaLongPaths;

namespace BusinessLayer.MsiParser
{
    public class MsiFileItem : IMsiFileItem
    {
        /// <summary>
        /// Stays empty unless the path-based constructor set it.
        /// </summary>
        private string dirPath = String.Empty;

        /// <summary>
        /// Both public constructors chain here, so the path-based one leaves FileId and ComponentId
        /// empty and Attributes zero.
        /// </summary>
        private MsiFileItem()
        {
            this.Name = String.Empty;
            this.Version = String.Empty;
            this.Language = String.Empty;
            this.Size = 0;
            this.Attributes = 0;
            this.ComponentId = String.Empty;
            this.FileId = String.Empty;
        }

        public MsiFileItem(String fileId, String componentId, MsiDirectory dir, String msiName, UInt32 fileSize, String fileVersion, String fileLanguage, UInt32 fileAttributes) : this()
        {
            this.FileId = fileId;
            this.ComponentId = componentId;
            this.Directory = dir;
            this.Name = msiName;
            this.Size = fileSize;
            this.Version = fileVersion;
            this.Language = fileLanguage;
            this.Attributes = fileAttributes;
        }

        /// <summary>
        /// Directory stays null here, so MsiFullPath builds from dirPath instead.
        /// </summary>
        public MsiFileItem(String fullMsiPath, UInt32 fileSize, String fileVersion, String fileLanguage) : this()
        {
            this.dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(fullMsiPath);
            this.Name = ZlpPathHelper.GetFileNameFromFilePath(fullMsiPath);
            this.Size = fileSize;
            this.Version = fileVersion;
            this.Language = fileLanguage;
        }

        public String MsiFullPath
        {
            get
            {
                if (this.Directory != null)
                {
                    // The name contributes its long form, so "S|Long.txt" under path "D" gives
                    // "D\Long.txt".
                    return String.Concat(this.Directory.MsiPath, @"\", this.Name);
                }
                else if (!String.IsNullOrEmpty(dirPath))
                {
                    return String.Concat(this.dirPath, @"\", this.Name);
                }

                return String.Empty;
            }
        }

        public MsiDirectory Directory { get; private set; }

        public MsiName Name { get; private set; }

        public MsiFileVersion Version { get; private set; }

        public String Language { get; private set; }

        public UInt32 Size { get; private set; }

        public UInt32 Attributes { get; private set; }    // File attributes like NOT compressed, allow subsequent fix-ups

        public String ComponentId { get; private set; }

        public String FileId { get; private set; }
    }
}
