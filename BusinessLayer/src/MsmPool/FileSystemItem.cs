/*
 * Supplies the path, parent link and owning pool shared by file and directory nodes, and derives
 * the display name from the full path.
 */
using System;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
    [Serializable]
    public abstract class FileSystemItem : IFileSystemItem
    {
        private string name = null;

        public string Name 
        { 
            get
            {
                if (string.IsNullOrEmpty(this.name))
                {
                    // The name is worked out once, on first read, and then cached. Trailing
                    // backslashes are trimmed and the last segment is kept, so C:\Tools\Bin\ gives
                    // Bin. Changing FullPath later leaves the cached name as it was.
                    string[] pathParts = FullPath.TrimEnd('\\').Split('\\');
                    this.name = pathParts[pathParts.Length - 1];
                }
                return this.name;
            }
        }
        public string FullPath { get; set; }
        public string MsiPath { get; set; }

        public IDirectoryItem Parrent { get; set; }

        public bool HasParrent { get => this.Parrent != null; }

        public IMsmPool Pool { get; set; }

        protected FileSystemItem() { }
    }

}
