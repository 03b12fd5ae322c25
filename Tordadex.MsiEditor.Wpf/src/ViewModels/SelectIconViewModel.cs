using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TAFactory.IconPack;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>An icon found in a file, written out as an .ico file.</summary>
    public class IconImageItem
    {
        public string ImageName { get; set; }

        public string FilePath { get; set; }
    }

    /// <summary>
    /// The icons of a file (.ico, .exe, .dll), each written as an .ico into the package's icon
    /// folder, to choose the one the Icon table gets.
    /// </summary>
    public class SelectIconViewModel : ViewModelBase, IDisposable
    {
        private IconImageItem selectedImage;

        public SelectIconViewModel(string filePath, string msiTempFolder)
        {
            Directory.CreateDirectory(msiTempFolder);
            var name = Path.GetFileNameWithoutExtension(filePath);
            Icons = IconHelper.ExtractAllIcons(filePath).Select((icon, i) =>
            {
                var path = Path.Combine(msiTempFolder, $"{name}_{i}.ico");
                using (var stream = File.Create(path))
                    icon.Save(stream);
                icon.Dispose();
                return new IconImageItem { ImageName = $"{name}_{i}.ico", FilePath = path };
            }).ToList();
        }

        public List<IconImageItem> Icons { get; }

        public IconImageItem SelectedImage
        {
            get { return selectedImage; }
            set { selectedImage = value; OnPropertyChanged(nameof(SelectedImage)); }
        }

        /// <summary>The .ico file of the chosen icon.</summary>
        public string SelectedIconPath => SelectedImage?.FilePath;

        /// <summary>Removes the icons that were not chosen.</summary>
        public void Dispose()
        {
            foreach (var icon in Icons.Where(i => i != SelectedImage && File.Exists(i.FilePath)))
                File.Delete(icon.FilePath);
        }
    }
}
