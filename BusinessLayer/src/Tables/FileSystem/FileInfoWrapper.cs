using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// Size and Win32 attribute bits of a file on a long path.
    /// </summary>
    internal class FileInfoWrapper
    {
        private readonly ZlpFileInfo _info;

        public FileInfoWrapper(string path)
        {
            _info = new ZlpFileInfo(path);
        }

        public bool Exists => _info.Exists;

        public long Length => _info.Length;

        public int Attributes => (int)ZlpIOHelper.GetFileAttributes(_info.FullName);
    }
}
