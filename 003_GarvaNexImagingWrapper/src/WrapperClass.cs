/*
 * Wraps ImageMagick, through Magick.NET, for a WPF program, handling file-to-file image edits and
 * conversion into WPF bitmaps. MontageCanvas collects images placed at page offsets and writes
 * them out as one montage. Utility's static methods each load one file into a MagickImage, change
 * it, and then either return values or write to a destination path. With ForceJpeg they flatten
 * alpha onto white and replace the destination's extension with .jpg. Exceptions are caught inside
 * these methods and show up only as null, false or unchanged outputs. WBitmap is a WPF
 * BitmapSource whose size, DPI and pixel format are read from a MagickImage held in its pointer
 * field, and FromFile is the method here that sets that field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ImageMagick;
using ImageMagick.Drawing;

namespace GarvaNex.ImagingWrapper
{
    /// <summary>
    /// Images from AddImage build up in collection until Write renders and clears them, so a canvas
    /// can produce several outputs in turn. Finalizer is an ordinary public method, so the
    /// collection is disposed only when a caller invokes it.
    /// </summary>
    public class MontageCanvas
    {
        /// <summary>
        /// Owns every image added through AddImage until Write clears it or Finalizer disposes it.
        /// </summary>
        MagickImageCollection collection = new MagickImageCollection();

        /// <summary>
        /// Width and height set once in the constructor and used only as the montage tile geometry
        /// in Write.
        /// </summary>
        int _width = 0;
        int _height = 0;

        /// <summary>
        /// The values are stored unchecked and are cast to uint only in Write.
        /// </summary>
        public MontageCanvas(int width, int height) {
            _width  = width;
            _height = height;
        }

        /// <summary>
        /// The WPF Rect becomes the image's page geometry: X and Y are truncated by the int cast,
        /// so 10.7 becomes 10, and Width and Height are cast to uint.
        /// </summary>
        public void AddImage(string sourceFile, Rect r) {
            MagickImage img = new MagickImage(sourceFile);
            img.Page = new MagickGeometry((int) r.X, (int) r.Y, (uint) r.Width, (uint) r.Height);
            collection.Add(img);
        }

        /// <summary>
        /// Renders all collected images as one montage at the canvas size, writes it, and then
        /// empties the collection for the next batch.
        /// </summary>
        public void Write(string outfile) {
            IMagickImage<byte> final = collection.Montage(new MontageSettings() { Geometry = new MagickGeometry((uint)_width, (uint)_height) });
            final.Write(outfile);
            collection.Clear();
            final.Dispose();
        }

        public void Finalizer() {
            collection.Dispose();
        }
    }

    /// <summary>
    /// The constructor opens test.jpg relative to the current working directory, and the using
    /// block disposes the image when the block ends.
    /// </summary>
    public class TestClass2 {
        
        public TestClass2() {
            using (MagickImage image = new MagickImage("test.jpg")) {
                var d = new Density(300,DensityUnit.PixelsPerInch);
                

            }
        }
    }

    /// <summary>
    /// Stateless helpers. Each works from file paths and creates and disposes its own MagickImage.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Sets the folder where ImageMagick writes temporary files, which affects the Magick.NET
        /// calls made after it.
        /// </summary>
        public static void init(string tempdir)
        {
            MagickNET.SetTempDirectory(tempdir);
        }

        /// <summary>
        /// Returns up to count palette colours in palette order, and an empty list when the bitmap
        /// has no palette. Called on a WBitmap it yields only White, because that class's Palette
        /// always holds that single colour.
        /// </summary>
        public static IEnumerable<System.Windows.Media.Color> GetPalette(System.Windows.Media.Imaging.BitmapSource bmi,  int count = 5) {
            var palette = bmi.Palette;
            if (palette != null) {
                return palette.Colors.Take(count);
            }
            return new List<System.Windows.Media.Color>();
        }

        /// <summary>
        /// Returns a WPF bitmap of the file after sRGB conversion, and reports its physical size in
        /// centimetres and its vertical density through the ref parameters. If anything throws, it
        /// returns null and the ref values may be only partly updated.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource LoadBitmapImage(string source, ref Size outSize, ref double outDPI, int lowQuality = 0)
        {
            System.Windows.Media.Imaging.BitmapSource result = null;
            
            try
            {
                MagickImage image = new MagickImage(source);
                if( image.ColorSpace != ColorSpace.sRGB ) {
                    image.SetProfile(ColorProfiles.SRGB);
                }

                // A zero density would make the size division below meaningless, so 72 is used
                // instead. A 720-pixel-wide image without density then measures 720 / 72 = 10 in =
                // 25.4 cm.
                if( image.Density.X == 0.0 || image.Density.Y == 0.0 ) {
                    image.Density = new Density(72);
                }
                
                // With per-centimetre units the division gives centimetres directly: 1181 px at
                // 118.1 px/cm is 10 cm. Other units are treated as inches and scaled by 2.54, so
                // 3000 px at 300 ppi is 10 in, or 25.4 cm.
                if (image.Density.Units == DensityUnit.PixelsPerCentimeter) {
                    outSize.Width = image.Width / (image.Density.X);
                    outSize.Height = image.Height / (image.Density.Y);
                } else {
                    outSize.Width = image.Width / (image.Density.X) * 2.54;
                    outSize.Height = image.Height / (image.Density.Y) * 2.54;
                }
                // This is only the Y density and is in the file's own units, so per-centimetre
                // images report pixels per centimetre.
                outDPI = image.Density.Y;

                // The size was measured before this step, so outSize and outDPI describe the
                // full-resolution file. Strip drops profiles and metadata, and Sample shrinks by
                // pixel sampling to fit a lowQuality-square box while keeping the aspect ratio:
                // 4000×3000 with 800 gives 800×600.
                if (lowQuality > 0) {
                    image.Strip();
                    image.Sample(new MagickGeometry((uint)lowQuality));
                }

                result = image.ToBitmapSource();
                image.Dispose();
                image = null;
                
                System.GC.Collect();
                
            }
            catch (System.Exception e)
            {
            }
            // Null whenever loading or conversion threw.
            return result;
        }

        // To calculate the ink coverage

        public static void CalculateInkCoverage(string source, ref double cyan_coverage, ref double magenta_coverage, ref double yellow_coverage, ref double black_coverage, ref double total_ink_percent)
        {
            // Declared outside the try so the finally block can dispose it when an exception
            // leaves it open. If loading throws, the ref outputs keep the values the caller passed
            // in.
            MagickImage image = null;
            try{
                image = new MagickImage(source);
                // This is true only for RGB, sRGB, scRGB and gray images, which go through sRGB into
                // a CMYK profile so the CMYK channels below exist. Images in other colour spaces are
                // measured as they are.
                if (!(image.ColorSpace != ColorSpace.RGB && image.ColorSpace != ColorSpace.sRGB)
                        || image.ColorSpace == ColorSpace.scRGB || image.ColorSpace == ColorSpace.Gray)
                {
                    // The sRGB profile is set first so that the image has a source profile when it
                    // converts to the SWOP CMYK profile, and black point compensation applies to
                    // that conversion.
                    image.BlackPointCompensation = true;
                    image.SetProfile(ColorProfiles.SRGB);
                    image.SetProfile(ColorProfiles.USWebCoatedSWOP);
                }
                // Each Statistics() call computes the statistics of the whole image again, and
                // each mean is in quantum units from 0 to Quantum.Max.
                cyan_coverage = image.Statistics().GetChannel((PixelChannel.Cyan)).Mean;
                magenta_coverage = image.Statistics().GetChannel((PixelChannel.Magenta)).Mean;
                yellow_coverage = image.Statistics().GetChannel((PixelChannel.Yellow)).Mean;
                black_coverage = image.Statistics().GetChannel((PixelChannel.Black)).Mean;

                // This turns each channel mean into a fraction of full ink, so a mean of half
                // Quantum.Max gives 0.5.
                cyan_coverage = cyan_coverage / Quantum.Max;
                magenta_coverage = magenta_coverage / Quantum.Max;
                yellow_coverage = yellow_coverage / Quantum.Max;
                black_coverage = black_coverage / Quantum.Max;

                // The total is a sum of four fractions, so it ranges from 0 to 4 rather than being
                // a percentage: 0.5 + 0.4 + 0.3 + 0.2 gives 1.4.
                total_ink_percent = cyan_coverage + magenta_coverage + yellow_coverage + black_coverage;

                image.Dispose();
                image = null;
            }
            catch (System.Exception e)
            {
            } finally {
                // After success image is already null, so only an image left open by an exception
                // is disposed here.
                if( image != null ) {
                    image.Dispose();
                    image = null;
                }
                System.GC.Collect();
            }
        }

        /// <summary>
        /// Flop mirrors the image left to right. A destination of out.png is written as out.jpg
        /// when ForceJpeg is set, and failures are swallowed with nothing returned.
        /// </summary>
        public static void SpecularImage(string source, string dest, bool ForceJpeg = true)
        {
            try{
                MagickImage image = new MagickImage(source);
                image.Flop();
                if( ForceJpeg ) {
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaAction.Remove);
                    image.Write(Path.ChangeExtension(dest, ".jpg"));
                } else
                    image.Write(dest);
                image.Dispose();
                image = null;
            } catch(System.Exception e)
            {
            }
    }

        /// <summary>
        /// Rotate turns the image clockwise by degrees and enlarges the canvas for angles that are
        /// not multiples of 90. With ForceJpeg the transparent areas are flattened onto white
        /// before writing.
        /// </summary>
        public static void RotateImage(string source, string dest, double degrees, bool ForceJpeg = true)
        {
            try{
                MagickImage image = new MagickImage(source);
                image.Rotate(degrees);
                if( ForceJpeg ) {
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaAction.Remove);
                    image.Write(Path.ChangeExtension(dest, ".jpg"));
                } else
                    image.Write(dest);
                image.Dispose();
                image = null;
            } catch
            {
            }
        }

        /// <summary>
        /// In both branches the image first gets the sRGB profile and is then converted to the ICC
        /// profile read from profilePath, using perceptual intent and black point compensation. It
        /// returns true only once the write finishes, and an unreadable profile file gives false.
        /// </summary>
        public static bool ConvertProfile(string source, string dest, string profilePath, bool ForceJpeg = true) {
            bool result = false;
            try{

                MagickImage image = new MagickImage(source);
                image.BlackPointCompensation = true;
                image.RenderingIntent = RenderingIntent.Perceptual;
                if (image.ColorSpace != ColorSpace.sRGB )
                {
                    image.SetProfile(ColorProfiles.SRGB);
                    image.SetProfile(new ColorProfile(profilePath));
                }
                else {
                    image.SetProfile(ColorProfiles.SRGB);
                    image.SetProfile(new ColorProfile(profilePath));
                }

                if( ForceJpeg ) {
                    // Maximum JPEG quality applies only on the forced-JPEG path. Otherwise the
                    // writer's defaults for the destination format are used.
                    image.Quality = 100;
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaAction.Remove);
                    image.Write(Path.ChangeExtension(dest, ".jpg"));
                } else
                    image.Write(dest);
                image.Dispose();
                image = null;
                result = true;
            } catch
            {
            }
            return result;
        }

        /// <summary>
        /// Adds a white margin of border pixels, draws the caption and eight corner cut marks,
        /// optionally embeds sRGB, writes the result and, with ForceJpeg, may delete the source
        /// file. It returns false if loading, drawing or writing throws.
        /// </summary>
        public static bool Annotate(string source, string dest, string text, int border, int cut_mark_position = 0, bool ForceJpeg = true, bool ForceSrgb = true) {
            bool result = false;
            try{
            MagickImage image = new MagickImage(source);
            image.BorderColor = MagickColors.White;
            image.Border((uint)border);
            // With South gravity the text is centred horizontally and its y offset of 10 is
            // measured up from the bottom edge of the bordered image. The text is drawn as
            // antialiased black 28-point Arial.
            var caption = new DrawableText(0, 10, text);
            var grav = new DrawableGravity(Gravity.South);
            var font = new DrawableFont("Arial");
            var antialias = DrawableTextAntialias.Enabled;
            var psize = new DrawableFontPointSize(28);
            var black = new DrawableFillColor(MagickColors.Black);
            image.Draw(caption, grav, font, antialias, psize, black);
            // After the next line, border is the margin plus cut_mark_position, and border -
            // cut_mark_position is the original margin again. With border 50 and offset 5, the
            // top-left marks are a horizontal line at y 55 from x 0 to 49.5 and a vertical line at
            // x 55 from y 0 to 49.5. They stay in the margin and point 5 px into the picture.
            double magic_factor = 0.99;
            // This changes only the local copy of the parameter.
            border += cut_mark_position;
            var cml_tl = new DrawableLine(0, border, (border-cut_mark_position)*magic_factor, border);
            var cmc_tl = new DrawableLine(border, 0, border, (border-cut_mark_position)*magic_factor);

            // image.Width already includes both margins, so the right-hand marks mirror the left
            // ones. For a bordered width W, they are a vertical line at W - 55 and a horizontal
            // line from W - 49.5 to W at y 55.
            var cml_tr = new DrawableLine(image.Width - border, 0, image.Width - border, (border-cut_mark_position)*magic_factor);
            var cmc_tr = new DrawableLine(image.Width - (border-cut_mark_position)*magic_factor, border, image.Width, border);

            // The bottom marks repeat the same geometry measured up from image.Height.
            var cml_bl = new DrawableLine(0, image.Height - border, (border-cut_mark_position)*magic_factor, image.Height - border);
            var cmc_bl = new DrawableLine(border, image.Height - (border-cut_mark_position)*magic_factor, border, image.Height);

            var cml_br = new DrawableLine(image.Width - border, image.Height -(border-cut_mark_position)*magic_factor, image.Width - border, image.Height);
            var cmc_br = new DrawableLine(image.Width - (border-cut_mark_position)*magic_factor, image.Height - border, image.Width, image.Height - border);


            image.Draw(cml_tl, cmc_tl, cml_tr, cmc_tr, cml_bl, cmc_bl, cml_br, cmc_br);

            // sRGB is embedded only when the image carries no profiles at all, so a file with just
            // an EXIF profile is left untagged.
            if ( ForceSrgb ) {
                if (image.ProfileNames.Count() == 0)
                {
                    image.SetProfile(ColorProfiles.SRGB);
                }
            }

            if( ForceJpeg ) {
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
                image.Write(Path.ChangeExtension(dest, ".jpg"));
            } else
                    image.Write(dest);
            image.Dispose();
            image = null;
                // With ForceJpeg the source file is removed unless it is dest or the file written.
                // A failed delete still counts as success.
                if (ForceJpeg)
                {
                    try {
                        if( source != dest && source != Path.ChangeExtension(dest, ".jpg") )
                            File.Delete(source);
                    } catch {
                    }
                }

                result = true;
            } catch
            {

            }
            return result;        
        }
        
        /// <summary>
        /// Changes only the stored density, not the pixel count. A 2400-pixel-wide image set to 200
        /// therefore prints at 12 units of the density's measure. Profile embedding, writing and
        /// source deletion then follow the same rules as Annotate.
        /// </summary>
        public static bool Resample(string source, string dest, int dpi = 200, bool ForceJpeg = true, bool ForceSrgb = true) {
            bool result = false;
            try
            {
                MagickImage image = new MagickImage(source);
                image.Density = new Density(dpi);
                if ( ForceSrgb ) {
                    if (image.ProfileNames.Count() == 0)
                    {
                        image.SetProfile(ColorProfiles.SRGB);
                    }
                }
                if( ForceJpeg ) {
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaAction.Remove);
                    image.Write(Path.ChangeExtension(dest, ".jpg"));
                } else
                    image.Write(dest);
                image.Dispose();
                image = null;
                if (ForceJpeg)
                {
                    try {
                        if( source != dest && source != Path.ChangeExtension(dest, ".jpg") )
                            File.Delete(source);
                    } catch {
                    }
                }
                result = true;
            }
            catch
            {

            }
            return result;
        }
    }

    
    /// <summary>
    /// Members other than the size and DPI getters dereference pointer without a check, so a
    /// WBitmap made with the public constructor has to get its image through FromFile first.
    /// </summary>
    public class WBitmap : System.Windows.Media.Imaging.BitmapSource, IDisposable
    {
        /// <summary>
        /// The wrapped image, set by FromFile, changed in place by ToCMYK and Thumbnail, and
        /// released by Dispose.
        /// </summary>
        MagickImage pointer = null;
        System.Windows.Media.Imaging.BitmapSource bs1 = null;

        public WBitmap() { }
        /// <summary>
        /// Freezable cloning builds a new, empty WBitmap, and the base CloneCore copies only
        /// dependency properties, so pointer is not carried into clones.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new WBitmap();
        }

        protected override void CloneCore(Freezable sourceFreezable)
        {
            base.CloneCore(sourceFreezable);
        }

        protected override void CloneCurrentValueCore(Freezable sourceFreezable)
        {
            base.CloneCurrentValueCore(sourceFreezable);
        }

        public override System.Windows.Media.ImageMetadata Metadata
        {
            get
            {
                IExifProfile profile = pointer.GetExifProfile();
                if (profile != null) {
                    System.Windows.Media.Imaging.BitmapMetadata metadata = new System.Windows.Media.Imaging.BitmapMetadata(profile.Name);
                }

                return base.Metadata;
            }
        }

        /// <summary>
        /// A new one-colour palette holding White on every read, whatever the image contains.
        /// </summary>
        public override System.Windows.Media.Imaging.BitmapPalette Palette
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapPalette(new List<System.Windows.Media.Color>() { System.Windows.Media.Colors.White });
            }
        }

        /// <summary>
        /// Returns pixel counts, where BitmapSource normally reports device-independent units
        /// derived from DPI.
        /// </summary>
        public override double Width
        {
            get
            {
                return pointer != null ? pointer.Width : 0;
            }
        }

        public override double Height
        {
            get
            {
                return pointer != null ? pointer.Height : 0;
            }
        }

        public IEnumerable<string> ColorProfiles() {
            return pointer.ProfileNames;
        }

        /// <summary>
        /// GetChannel maps these values to Magick.NET channels. Gray maps to the red channel, Grays
        /// to the gray channel, and unlisted values to All.
        /// </summary>
        public enum WBitmapChannel {
            All,
            Cyan,
            Magenta,
            Yellow,
            Black,
            Red, 
            Green, 
            Blue, 
            Grays, 
            Gray, 
            RGB, 
            Undefined, 
            Composite, 
            Alpha
        }
 

        /// <summary>
        /// Splits the requested channels into separate grayscale images, converts each to a WPF
        /// bitmap, disposes the Magick copies, and returns the list. With asCMYK the colour space
        /// is switched to CMYK for the split and set back afterwards. A single channel such as Cyan
        /// yields one image.
        /// </summary>
        public IEnumerable<System.Windows.Media.Imaging.BitmapSource> GetChannel( WBitmapChannel channels, bool asCMYK = false) {
            ColorSpace savespace = pointer.ColorSpace;
            Channels channel = Channels.All;
            switch( channels ) {
                case WBitmapChannel.Cyan:
                    channel = Channels.Cyan;
                    break;
                case WBitmapChannel.Magenta:
                    channel = Channels.Magenta;
                    break;
                case WBitmapChannel.Yellow:
                    channel = Channels.Yellow;
                    break;
                case WBitmapChannel.Black:
                    channel = Channels.Black;
                    break;
                case WBitmapChannel.Red:
                    channel = Channels.Red;
                    break;
                case WBitmapChannel.Green:
                    channel = Channels.Green;
                    break;
                case WBitmapChannel.Blue:
                    channel = Channels.Blue;
                    break;
                case WBitmapChannel.Grays:
                    channel = Channels.Gray;
                    break;
                case WBitmapChannel.Gray:
                    channel = Channels.Red;
                    break;
                case WBitmapChannel.RGB:
                    channel = Channels.RGB;
                    break;
                case WBitmapChannel.Undefined:
                    channel = Channels.Undefined;
                    break;
                case WBitmapChannel.Composite:
                    channel = Channels.Composite;
                    break;
                case WBitmapChannel.Alpha:
                    channel = Channels.Alpha;
                    break;
                default:
                    channel = Channels.All;
                    break;
            }
            if( asCMYK )
                pointer.ColorSpace = ColorSpace.CMYK;
            var separates = pointer.Separate(channel);

            List<System.Windows.Media.Imaging.BitmapSource> x = new List<System.Windows.Media.Imaging.BitmapSource>();
            foreach (MagickImage image in separates)
            {
                x.Add(image.ToBitmapSource());
                image.Dispose();
            }

            if( asCMYK )
                pointer.ColorSpace = savespace;

            return x;
        }

        /// <summary>
        /// Points Ghostscript at the entry assembly's folder on every call and then loads the file.
        /// With onlyThumbnail the image is read with debug settings and resized to 400 px high with
        /// the width from the aspect ratio: 3000×2000 becomes 600×400, and shorter images are
        /// enlarged. Black point compensation is set for later colour-space changes such as ToCMYK.
        /// </summary>
        public static WBitmap FromFile(string srcFile, bool onlyThumbnail = false) {
            var assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            MagickNET.SetGhostscriptDirectory(assemblyFolder);

            var settings = new MagickReadSettings();
            var bitmap = new WBitmap();
            settings.Debug = true;
            
            if( onlyThumbnail ) {
                bitmap.pointer = new MagickImage(srcFile, settings);
                bitmap.pointer.Resize(0, 400);
            } else {
                bitmap.pointer = new MagickImage(srcFile);
            }

            bitmap.pointer.BlackPointCompensation = true;
            return bitmap;
        }

        /// <summary>
        /// None of these events is raised anywhere in this class.
        /// </summary>
        public override event EventHandler<System.Windows.Media.ExceptionEventArgs> DecodeFailed;

        public override event EventHandler DownloadCompleted;

        public override event EventHandler<System.Windows.Media.ExceptionEventArgs> DownloadFailed;

        public override event EventHandler<System.Windows.Media.Imaging.DownloadProgressEventArgs> DownloadProgress;

        protected override void OnChanged()
        {
            base.OnChanged();
        }

        /// <summary>
        /// Converts the whole wrapped image to a new BitmapSource on every call and then copies the
        /// requested rectangle out of it.
        /// </summary>
        public override void CopyPixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
        {
            pointer.ToBitmapSource().CopyPixels(sourceRect, pixels, stride, offset);
        }

        /// <summary>
        /// DpiX and DpiY are raw density values in the image's own units, so 118.11 px/cm is
        /// reported as 118.11, not as 300.
        /// </summary>
        public override double DpiX
        {
            get
            {
                return pointer != null ?  pointer.Density.X : 0;
            }
        }

        public override double DpiY
        {
            get
            {
                return pointer != null ? pointer.Density.Y : 0;
            }
        }

        public override int PixelWidth
        {
            get
            {
                return pointer != null ? (int)pointer.Width : 0;
            }
        }

        public override int PixelHeight
        {
            get
            {
                return pointer != null ? (int)pointer.Height : 0;
            }
        }

        /// <summary>
        /// Changes the wrapped image itself, so Format then reports Cmyk32.
        /// </summary>
        public void ToCMYK() {
            pointer.ColorSpace = ColorSpace.CMYK;
        }

        public System.Windows.Media.Imaging.BitmapSource Thumbnail(int height = 400) {
            IMagickImage<byte> thumb = pointer.GetExifProfile()?.CreateThumbnail();
            thumb = null;
            if (thumb == null)
            {
                // Shrinks the wrapped image in place to the requested height, keeping the aspect
                // ratio, so 3000×2000 with 400 becomes 600×400. Later reads of Width, PixelWidth
                // and CopyPixels then see this smaller image.
                pointer.Thumbnail(0, (uint)height);
                return pointer.ToBitmapSource();
            }
            else {
                thumb.Interpolate = PixelInterpolateMethod.Mesh;
                thumb.Resize(0, (uint)height);
                return thumb.ToBitmapSource();
            }
        }

        //
        // Sumario:
        //     Performs the tasks associated with freeing, releasing, or resetting unmanaged
        //     resources.
        public void Dispose() {
            // Releases the MagickImage that FromFile created.
            pointer.Dispose();
        }

        public void Histogram() {
            IReadOnlyDictionary<IMagickColor<byte>, uint> histogram = pointer.Histogram();
            MagickColor temp = new MagickColor();
        }

        /// <summary>
        /// Worked out on every read from the current colour space, depth and alpha. It changes
        /// after ToCMYK and during GetChannel's CMYK switch.
        /// </summary>
        public override System.Windows.Media.PixelFormat Format
        {
            get
            {
                // Lab images are reported as gray formats chosen by bit depth, with Gray16 for
                // other depths. Every other colour space maps to Bgra32, or Bgr24 without alpha.
                switch(pointer.ColorSpace) {
                    // CMY images are reported as four-channel Cmyk32 as well.
                    case ColorSpace.CMY:
                    case ColorSpace.CMYK:
                        return System.Windows.Media.PixelFormats.Cmyk32;

                    case ColorSpace.Lab:
                        // An 8-bit Lab image is reported as Gray8, and a 1-bit one falls through
                        // to Gray16.
                        if (pointer.Depth == 2) return System.Windows.Media.PixelFormats.Gray2;
                        if (pointer.Depth == 16) return System.Windows.Media.PixelFormats.Gray16;
                        if (pointer.Depth == 32) return System.Windows.Media.PixelFormats.Gray32Float;
                        if (pointer.Depth == 4) return System.Windows.Media.PixelFormats.Gray4;
                        if (pointer.Depth == 8) return System.Windows.Media.PixelFormats.Gray8;

                        return System.Windows.Media.PixelFormats.Gray16;

                        

                    case ColorSpace.RGB:
                    case ColorSpace.scRGB:
                    case ColorSpace.sRGB:
                    default:
                        return pointer.HasAlpha ? System.Windows.Media.PixelFormats.Bgra32 : System.Windows.Media.PixelFormats.Bgr24;
                }
            }
        }
    }
}
