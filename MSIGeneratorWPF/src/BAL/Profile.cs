using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A profile file (.profile) as the lists show it: its name is the file name.
    /// </summary>
    public class Profile
    {
        public Profile(string path)
        {
            Path = path;
            Name = FileSystemHelper.GetFileNameWithoutExtension(path);
        }

        public string Name { get; private set; }

        public string Path { get; private set; }
    }
}
