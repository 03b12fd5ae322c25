using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppV
{
    /// <summary>
    /// A shortcut of a virtual application: the link Name in Directory, with its arguments, start
    /// folder, window style and icon (IconPathExtacted: the icon extracted next to the project).
    /// </summary>
    [XmlRoot("appvshortcut")]
    public class AppvShortcut
    {
        public AppvShortcut()
        {
            WindowStyle = ShortcutWindowStyle.Normal;
        }

        [XmlAttribute("isChecked")]
        public bool IsChecked { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("directory")]
        public string Directory { get; set; }

        [XmlAttribute("arguments")]
        public string Arguments { get; set; }

        [XmlAttribute("startIn")]
        public string StartIn { get; set; }

        [XmlAttribute("windowStyle")]
        public ShortcutWindowStyle WindowStyle { get; set; }

        [XmlAttribute("iconPath")]
        public string IconPath { get; set; }

        [XmlAttribute("iconPathExtracted")]
        public string IconPathExtacted { get; set; }
    }

    /// <summary>
    /// An application of the App-V settings as the file type association screen lists it.
    /// </summary>
    public class AppvApplication
    {
        public AppvApplication(DiffFile diff, ApplicationModel model)
        {
            Diff = diff;
            Model = model;
        }

        public DiffFile Diff { get; private set; }

        public ApplicationModel Model { get; private set; }

        public string Name
        {
            get { return Model.Name; }
        }

        public string Path
        {
            get { return Model.Path; }
        }
    }
}
