using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BusinessLayer.Common.Utils
{
    /// <summary>
    /// File names of the AppX tile images and their making from a program's icon.
    /// </summary>
    public static class TilesGenerator
    {
        public const string PackageLogo50x50 = "StoreLogo.png";
        public const string AllApps44x44 = "Square44x44Logo.png";
        public const string StartScreenMedium150x150 = "Square150x150Logo.png";

        /// <summary>
        /// Writes the three tiles into outputFolder, drawn from the icon of file (only its
        /// associated icon is read, so iconIndex 0 is the one served). Returns false when the file
        /// has no icon; the files already in the folder then stay.
        /// </summary>
        public static bool GenerateImageFromIcon(string file, int iconIndex, string outputFolder)
        {
            Icon icon;
            try
            {
                icon = Icon.ExtractAssociatedIcon(file);
            }
            catch
            {
                return false;
            }

            if (icon == null)
            {
                return false;
            }

            using (icon)
            using (Bitmap source = icon.ToBitmap())
            {
                SaveScaled(source, 50, Path.Combine(outputFolder, PackageLogo50x50));
                SaveScaled(source, 44, Path.Combine(outputFolder, AllApps44x44));
                SaveScaled(source, 150, Path.Combine(outputFolder, StartScreenMedium150x150));
            }

            return true;
        }

        private static void SaveScaled(Image source, int size, string path)
        {
            using (var target = new Bitmap(size, size))
            {
                using (Graphics graphics = Graphics.FromImage(target))
                {
                    graphics.DrawImage(source, 0, 0, size, size);
                }

                target.Save(path, ImageFormat.Png);
            }
        }
    }
}
