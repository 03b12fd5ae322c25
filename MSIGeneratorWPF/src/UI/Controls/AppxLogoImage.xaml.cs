/*
 * Displays a logo file in a 3x3 grid. When the DataContext becomes a path to an existing file,
 * SetImage first reads the image's pixel size. It then either shows the image at pixel size in the
 * centre cell or stretches it across a full row or column. Only after that does it load the
 * pixels.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VALVINEX.Common.Logging;

namespace MSIGeneratorWPF.UI.Controls
{
	/// <summary>
	/// Interaction logic for AppxLogoImage.xaml
	/// </summary>
	public partial class AppxLogoImage : UserControl
	{
		public AppxLogoImage()
		{
			InitializeComponent();
			// The DataContext is the logo file to show (UwpPackageControl binds LogoImageVM).
			DataContextChanged += (sender, e) => { if (File.Exists(e.NewValue as string)) SetImage((string)e.NewValue, MaxWidth, MaxHeight); };
		}

		/// <summary>
		/// Returns true only when the image was scaled; a NotSupportedException is logged, while
		/// other I/O errors propagate to the caller.
		/// </summary>
		public bool SetImage(string filePath, double maxWidth, double maxHeight)
		{
			bool isScaledDown = false;
			try
			{
				using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					var imageFrame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
					// default values
					imageBorder.SetValue(Grid.RowProperty, 1); imageBorder.SetValue(Grid.RowSpanProperty, 1);
					imageBorder.SetValue(Grid.ColumnProperty, 1); imageBorder.SetValue(Grid.ColumnSpanProperty, 1);

					// Reaching either limit, even exactly, takes this branch; with MaxWidth and
					// MaxHeight left at their default of positive infinity, neither test holds and
					// nothing is scaled.
					if (maxHeight <= imageFrame.PixelHeight || maxWidth <= imageFrame.PixelWidth)
					{
						// Scale down
						imagePreview.Width = double.NaN;
						imagePreview.Height = double.NaN;

						// A 300x100 image with 150x150 limits gives 0.67 for height against 2 for
						// width, so the border spans all three columns.
						if (imageFrame.PixelHeight / maxHeight > imageFrame.PixelWidth / maxWidth)
						{
							// expand
							imageBorder.SetValue(Grid.RowProperty, 0);
							imageBorder.SetValue(Grid.RowSpanProperty, 3);
						}
						else
						{
							imageBorder.SetValue(Grid.ColumnProperty, 0);
							imageBorder.SetValue(Grid.ColumnSpanProperty, 3);
						}

						RenderOptions.SetBitmapScalingMode(imagePreview, BitmapScalingMode.Unspecified);
						imagePreview.Stretch = Stretch.UniformToFill;

						isScaledDown = true;
					}
					else
					{
						// autosize
						imagePreview.Width = imageFrame.PixelWidth;
						imagePreview.Height = imageFrame.PixelHeight;
						imagePreview.Stretch = Stretch.Fill;

						RenderOptions.SetBitmapScalingMode(imagePreview, BitmapScalingMode.NearestNeighbor);
					}
				}

				var image = new BitmapImage();
				using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					image.BeginInit();
					// OnLoad decodes the whole image during EndInit, so the stream can be closed
					// right after.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.StreamSource = stream;
					image.EndInit();
				}
				imagePreview.Source = image;

			}
			catch (NotSupportedException ex)
			{
				Logger.Log(LogLevel.Warning, ex, $"File '{filePath}' has unsupported format!");
			}

			return isScaledDown;
		}
	}
}
