/*
 * Describes a directory node in an MSM pool tree; the constructor starts both child lists empty,
 * so files and subdirectories can be added straight away.
 */
using BusinessLayer.MsmPool.Interfaces;
using System.Collections.Generic;

namespace BusinessLayer.MsmPool
{
    public class DirectoryItem : FileSystemItem, IDirectoryItem
    {
        public DirectoryItem()
        {
            this.Files = new List<IFileItem>();
            this.Directories = new List<IDirectoryItem>();
        }

        public List<IFileItem> Files { get; set; }
        public List<IDirectoryItem> Directories { get; set; }
    }

}
