using System;
using System.Collections.Generic;
using BusinessLayer.MsiParser;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
    /// <summary>
    /// File in the module pool. It may be shared by several merge modules, so Msms holds one
    /// package code for each.
    /// </summary>
    public class FileItem : FileSystemItem, IFileItem
    {
        public FileItem()
        {
            Msms = new List<Guid>();
            Language = string.Empty;
            Version = new MsiFileVersion("0.0.0.0");
        }

        /// <summary>
        /// A list of Msm's containing this file
        /// </summary>
        public List<Guid> Msms { get; set; }

        /// <summary>
        /// File version
        /// </summary>
        public MsiFileVersion Version { get; set; }

        /// <summary>
        /// File size in bytes
        /// </summary>
        public uint Size { get; set; }

        /// <summary>
        /// File Language as defined in MSI file table
        /// </summary>
        public string Language { get; set; }
    }

}
