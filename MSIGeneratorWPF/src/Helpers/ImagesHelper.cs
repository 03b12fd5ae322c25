using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace MSIGeneratorWPF.Helpers
{
    /// <summary>
    /// Pictures for the views.
    /// </summary>
    public static class ImagesHelper
    {
        /// <summary>An icon as an image WPF shows (through its .ico bytes).</summary>
        public static BitmapFrame FromIconToBitmapFrame(Icon icon)
        {
            using (var stream = new MemoryStream())
            {
                icon.Save(stream);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
