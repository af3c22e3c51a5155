/*
 * Stretches each color channel of a photo so its darkest value maps to 0 and its brightest to 255,
 * keeping alpha. CorrectPhoto loads the file, and GetPixels converts it to Bgra32 and unpacks it
 * into a PixelColor grid indexed [x, y]. A first pass finds each channel's minimum and maximum. A
 * second pass rescales every pixel and writes it through PutPixels into a Bgra32 WriteableBitmap,
 * one pixel per call. GetPixelColor is a standalone single-pixel reader.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

public static class AutoCorrection
{
    /// <summary>
    /// Field order matches the byte order of a Bgra32 pixel (blue, green, red, alpha). An array of
    /// these structs therefore has the byte layout that WritePixels receives in PutPixels.
    /// </summary>
    public struct PixelColor
    {
        public byte Blue;
        public byte Green;
        public byte Red;
        public byte Alpha;
    }

    public static PixelColor[,] GetPixels(BitmapSource source)
    {
        // Converting first lets CopyPixels assume four bytes per pixel.
        if (source.Format != PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        int width = source.PixelWidth;
        int height = source.PixelHeight;
        PixelColor[,] result = new PixelColor[width, height];

        // The stride is the row width in bytes: a 100-pixel-wide Bgra32 image gives 100 * ((32 +
        // 7) / 8) = 400.
        CopyPixels(source, result, source.PixelWidth * ((source.Format.BitsPerPixel + 7) / 8), 0);
        return result;
    }

    /// <summary>
    /// Offset is a linear pixel index that is split into a starting column and row. For example,
    /// width 100 and offset 250 give y0 = 2 and x0 = 50, and every pixel lands at [x + x0, y + y0],
    /// so the target grid must be large enough. The byte buffer is sized for four bytes per pixel,
    /// which is why GetPixels converts to Bgra32 first.
    /// </summary>
    public static void CopyPixels(this BitmapSource source, PixelColor[,] pixels, int stride, int offset)
    {
        var height = source.PixelHeight;
        var width = source.PixelWidth;
        var pixelBytes = new byte[height * width * 4];
        source.CopyPixels(pixelBytes, stride, 0);
        int y0 = offset / width;
        int x0 = offset - width * y0;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[x + x0, y + y0] = new PixelColor
                    {
                        Blue = pixelBytes[(y * width + x) * 4 + 0],
                        Green = pixelBytes[(y * width + x) * 4 + 1],
                        Red = pixelBytes[(y * width + x) * 4 + 2],
                        Alpha = pixelBytes[(y * width + x) * 4 + 3],
                    };
    }

    /// <summary>
    /// Reads one pixel by cropping a 1x1 region and taking its first three bytes as blue, green and
    /// red, dropping alpha. A null source, or any exception such as coordinates outside the image,
    /// yields white.
    /// </summary>
    public static Color GetPixelColor(BitmapSource source, int x, int y)
    {
        Color c = Colors.White;

        if (source != null)
        {
            try
            {
                CroppedBitmap cb = new CroppedBitmap(source, new Int32Rect(x, y, 1, 1));
                byte[] pixels = new byte[4];
                cb.CopyPixels(pixels, 4, 0);   
                c = Color.FromRgb(pixels[2], pixels[1], pixels[0]);
            }
            catch (Exception)
            {
            }
        }

        return c;
    }

    /// <summary>
    /// Writes the whole grid with its top-left corner at (x, y) in the bitmap. The stride is width
    /// * 4 because each PixelColor is four bytes.
    /// </summary>
    public static void PutPixels(WriteableBitmap bitmap, PixelColor[,] pixels, int x, int y)
    {
        int width = pixels.GetLength(0);
        int height = pixels.GetLength(1);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, x, y);
    }

    /// <summary>
    /// OnLoad caching makes EndInit decode the whole file, so the image is complete before its
    /// pixels are read.
    /// </summary>
    public static WriteableBitmap CorrectPhoto(string file)
    {
        BitmapImage sourceImage = new BitmapImage();
        sourceImage.BeginInit();
        sourceImage.UriSource = new Uri(file);
        sourceImage.CacheOption = BitmapCacheOption.OnLoad;
        sourceImage.EndInit();

        WriteableBitmap targetImage = null;

        // Get pixel data from the source image
        PixelColor[,] sourceColors = AutoCorrection.GetPixels(sourceImage);

        // Find the maximum values for channels
        double minRed = sourceColors[0, 0].Red;
        // The extremes are seeded from the first pixel, so an image with no pixels throws at this
        // point.
        double maxRed = sourceColors[0, 0].Red;
        double minGreen = sourceColors[0, 0].Green;
        double maxGreen = sourceColors[0, 0].Green;
        double minBlue = sourceColors[0, 0].Blue;
        double maxBlue = sourceColors[0, 0].Blue;

        for (int x = 0; x < sourceImage.PixelWidth; x++)
            for (int y = 0; y < sourceImage.PixelHeight; y++)
            {
                if (sourceColors[x,y].Red < minRed) minRed = sourceColors[x, y].Red;
                if (sourceColors[x,y].Red > maxRed) maxRed = sourceColors[x, y].Red;
                if (sourceColors[x,y].Green < minGreen) minGreen = sourceColors[x, y].Green;
                if (sourceColors[x,y].Green > maxGreen) maxGreen = sourceColors[x, y].Green;
                if (sourceColors[x,y].Blue < minBlue) minBlue = sourceColors[x, y].Blue;
                if (sourceColors[x,y].Blue > maxBlue) maxBlue = sourceColors[x, y].Blue;
            }

        // ranges
        double rangeRed = maxRed - minRed;
        double rangeGreen = maxGreen - minGreen;
        double rangeBlue = maxBlue - minBlue;

        // a channel without range stays unchanged
        if (rangeRed == 0) { minRed = 0; rangeRed = 255; }
        if (rangeGreen == 0) { minGreen = 0; rangeGreen = 255; }
        if (rangeBlue == 0) { minBlue = 0; rangeBlue = 255; }

        // Written as Bgra32, the four bytes per pixel that PutPixels writes
        targetImage = new WriteableBitmap(new FormatConvertedBitmap(sourceImage, PixelFormats.Bgra32, null, 0));

        for (int x = 0; x < sourceImage.PixelWidth; x++)
            for (int y = 0; y < sourceImage.PixelHeight; y++)
            {
                // Normalize values
                byte newRed = Convert.ToByte(Math.Floor((sourceColors[x, y].Red - minRed) / (rangeRed) * 255));
                byte newGreen = Convert.ToByte(Math.Floor((sourceColors[x, y].Green - minGreen) / (rangeGreen) * 255));
                byte newBlue = Convert.ToByte(Math.Floor((sourceColors[x, y].Blue - minBlue) / (rangeBlue) * 255));

                // A fresh 1x1 grid lets PutPixels write exactly this pixel at (x, y).
                PixelColor[,] newColor = new PixelColor[1, 1];
                newColor[0, 0].Red = newRed;
                newColor[0, 0].Green = newGreen;
                newColor[0, 0].Blue = newBlue;
                newColor[0, 0].Alpha = sourceColors[x, y].Alpha;

                AutoCorrection.PutPixels(targetImage, newColor, x, y);
            }


        return targetImage;
    }
}
