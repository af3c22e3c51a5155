// Stand-in for the Magick.NET.SystemWindowsMedia package, which the registry does not serve:
// only the ToBitmapSource extension that GarvaNex.ImagingWrapper calls.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageMagick
{
    public static class BitmapSourceExtensions
    {
        public static BitmapSource ToBitmapSource(this IMagickImage<byte> image)
        {
            using (var clone = image.Clone())
            {
                if (clone.ColorSpace != ColorSpace.sRGB && clone.ColorSpace != ColorSpace.Gray)
                    clone.ColorSpace = ColorSpace.sRGB;
                bool alpha = clone.HasAlpha;
                byte[] pixels = clone.ToByteArray(alpha ? MagickFormat.Bgra : MagickFormat.Bgr);
                int width = (int)clone.Width, height = (int)clone.Height, bytes = alpha ? 4 : 3;
                double dpiX = Dpi(clone.Density, clone.Density.X), dpiY = Dpi(clone.Density, clone.Density.Y);
                var result = BitmapSource.Create(width, height, dpiX, dpiY, alpha ? PixelFormats.Bgra32 : PixelFormats.Bgr24,
                    null, pixels, width * bytes);
                result.Freeze();
                return result;
            }
        }

        static double Dpi(Density density, double value)
        {
            if (value == 0) return 96;
            return density.Units == DensityUnit.PixelsPerCentimeter ? value * 2.54 : value;
        }
    }
}
