/*
 * Exercises Utility's image operations on tiny images written with Magick.NET into a temporary
 * folder deleted on Dispose. Each test makes a source, runs one operation, reads the output back
 * and checks its pixels, size, colour space, density or ink figures.
 */
using System;
using System.IO;
using GarvaNex.ImagingWrapper;
using ImageMagick;
using Xunit;

namespace GarvaNex.Tests
{
    public class ImagingWrapperTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("garvanex").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Writes a solid-colour image; the file format follows the extension in name.
        /// </summary>
        string Make(string name, uint width, uint height, MagickColor color)
        {
            string path = Path.Combine(dir, name);
            using (var img = new MagickImage(color, width, height))
                img.Write(path);
            return path;
        }

        [Fact]
        public void SpecularImage_MirrorsLeftAndRight()
        {
            string src = Path.Combine(dir, "in.png"), dest = Path.Combine(dir, "out.png");
            using (var img = new MagickImage(MagickColors.Red, 2, 1))
            {
                // The 2x1 image is red on the left and blue on the right, so a left-right mirror
                // must swap the two pixels.
                img.Draw(new ImageMagick.Drawing.Drawables().FillColor(MagickColors.Blue).Point(1, 0));
                img.Write(src);
            }
            Utility.SpecularImage(src, dest, false);
            using var result = new MagickImage(dest);
            using var pixels = result.GetPixels();
            Assert.Equal(MagickColors.Blue, pixels.GetPixel(0, 0).ToColor());
            Assert.Equal(MagickColors.Red, pixels.GetPixel(1, 0).ToColor());
        }

        [Fact]
        public void RotateImage_TurnsTheSize()
        {
            string src = Make("in.jpg", 40, 20, MagickColors.Green), dest = Path.Combine(dir, "out.jpg");
            // A 40x20 image turned by 90 degrees must come out 20x40.
            Utility.RotateImage(src, dest, 90, false);
            using var result = new MagickImage(dest);
            Assert.Equal(20u, result.Width);
            Assert.Equal(40u, result.Height);
        }

        [Fact]
        public void ConvertProfile_AppliesTheTargetProfile()
        {
            string src = Make("in.jpg", 8, 8, MagickColors.Orange), dest = Path.Combine(dir, "out.jpg");
            string icc = Path.Combine(dir, "swop.icc");
            // Magick.NET's built-in SWOP profile is written to disk as the target, so the output
            // must be CMYK with a profile embedded.
            File.WriteAllBytes(icc, ColorProfiles.USWebCoatedSWOP.ToByteArray());
            Assert.True(Utility.ConvertProfile(src, dest, icc, false));
            using var result = new MagickImage(dest);
            Assert.Equal(ColorSpace.CMYK, result.ColorSpace);
            Assert.NotNull(result.GetColorProfile());
            // A missing source must give false, not an exception.
            Assert.False(Utility.ConvertProfile(Path.Combine(dir, "missing.jpg"), dest, icc, false));
        }

        [Fact]
        public void Resample_SetsDensityKeepsPixelsAndAddsSrgb()
        {
            string src = Make("in.jpg", 30, 10, MagickColors.Gray), dest = Path.Combine(dir, "out.jpg");
            Assert.True(Utility.Resample(src, dest, 150, false));
            using var result = new MagickImage(dest);
            // Density is compared to one decimal place; width staying 30 shows only the density
            // changed, not the pixels.
            Assert.Equal(150, result.Density.X, 1);
            Assert.Equal(30u, result.Width);
            Assert.Equal("sRGB", result.GetColorProfile()?.ColorSpace.ToString());
            // A jpg written over its own source, under a dest with another extension, is kept
            Assert.True(Utility.Resample(src, Path.Combine(dir, "in.png"), 120));
            using var kept = new MagickImage(src);
            Assert.Equal(120, kept.Density.X, 1);
        }

        [Fact]
        public void CalculateInkCoverage_GivesFractionsOfFullInk()
        {
            double c = 0, m = 0, y = 0, k = 0, total = 0;
            // c, m, y, k and total are overwritten by each call. Near-white must give almost no
            // ink, under 0.05 in total.
            Utility.CalculateInkCoverage(Make("white.png", 4, 4, new MagickColor("#fffffe")), ref c, ref m, ref y, ref k, ref total);
            Assert.InRange(total, 0, 0.05);
            Utility.CalculateInkCoverage(Make("black.png", 4, 4, new MagickColor("#010000")), ref c, ref m, ref y, ref k, ref total);
            // Each channel is a fraction of full ink up to 1, so total is their sum and can exceed
            // 1; near-black gives k of at least 0.8 and a total between 2 and 4.
            Assert.InRange(k, 0.8, 1.0);
            Assert.InRange(total, 2.0, 4.0);
            Assert.Equal(c + m + y + k, total, 6);
            string gray = Path.Combine(dir, "gray.png");
            // A grayscale-typed dark gray image must also yield black ink of at least 0.3 with a
            // consistent total.
            using (var img = new MagickImage(new MagickColor("#404040"), 4, 4) { ColorType = ColorType.Grayscale })
                img.Write(gray);
            Utility.CalculateInkCoverage(gray, ref c, ref m, ref y, ref k, ref total);
            Assert.InRange(k, 0.3, 1.0);
            Assert.Equal(c + m + y + k, total, 6);
        }
    }
}
