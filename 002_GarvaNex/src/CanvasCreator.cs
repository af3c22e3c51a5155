/*
 * Preview canvas that cuts an image into a grid of print pieces. SetFileName loads a downscaled
 * copy as the background and calls Apply, which sizes row_pieces × col_pieces equal cells with the
 * aspect of one piece plus a border on each side. OnRender draws the cells shifted by translated
 * and darkens the area outside the grid. Dragging moves the grid and the mouse wheel shrinks or
 * enlarges it, both reusing the cell size Apply stored. RenderPieces reloads the full-size file,
 * crops each cell, scales it to its physical size at RenderingDPI, saves a JPEG and hands it to
 * the imaging wrapper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarvaNex.ImagingWrapper;

namespace GarvaNex
{
    public class CanvasCreator : Canvas
    {
        /// <summary>
        /// Preview bitmap decoded at 1920 px high; null until a file is loaded or after FreeMemory,
        /// and Apply does nothing while it is null.
        /// </summary>
        private BitmapSource bmp = null;

        public int row_pieces { get; set; } = 1;
        public int col_pieces { get; set; } = 1;
        /// <summary>
        /// Piece size in centimetres, as the labels show and the 2.54 cm per inch conversion during
        /// rendering assumes; border and backborder use the same unit.
        /// </summary>
        public double default_piece_width { get; set; } = 30;
        public double default_piece_height { get; set; } = 20;
        public double border { get; set; } = 2;
        public double backborder { get; set; } = 2;
        public string description_pattern { get; set; }="{%1} - pezzo {%2} di {%3}";
        public List<Rect> pieces { get; set; } = new List<Rect>();
        public CanvasCreatorBorderMode BorderMode { get; set; } = CanvasCreatorBorderMode.Photo;
        public string FileName { get; protected set; } = "";
        /// <summary>
        /// Offset of the grid's top-left corner on the canvas; pieces are stored relative to it, so
        /// every drawing and crop adds it.
        /// </summary>
        public Point translated = new Point(0, 0);
        private Point startPoint = new Point(0, 0);
        private Point originalTranslation = new Point(0, 0);
        /// <summary>
        /// Fraction of the largest grid that fits, kept between 0.2 and 1 by the wheel handler.
        /// </summary>
        public double defaultScaling { get; set; } = 1;
        public int RenderingDPI { get; set; } = 200;

        private bool dragging = false;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                double dX = e.GetPosition(this).X - startPoint.X;
                double dY = e.GetPosition(this).Y - startPoint.Y;

                // A horizontal move is taken only while the grid's right edge stays inside the
                // canvas, and a move past the left edge snaps to 0. For example, with a 900-wide
                // grid on a 1000-wide canvas and an offset of 50, dragging 80 right is ignored,
                // while dragging 70 left gives 0.
                if (originalTranslation.X + dX + single_piece_width * col_pieces <= this.ActualWidth)
                    translated.X = originalTranslation.X + dX;
                if (dX + originalTranslation.X <= 0)
                    translated.X = 0;

                // The same rule applies vertically against ActualHeight.
                if (originalTranslation.Y + dY + single_piece_height * row_pieces <= this.ActualHeight)
                    translated.Y = originalTranslation.Y + dY;
                if (dY + originalTranslation.Y <= 0)
                    translated.Y = 0;

                this.InvalidateVisual();
            }
        }
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // One standard notch of 120 changes the scale by 0.05, so going from 1 to the 0.2
            // floor takes 16 notches; Apply(false) rebuilds the cells but leaves translated where
            // it is.
            defaultScaling += (e.Delta / 2400.0);
            if (defaultScaling < .2) defaultScaling = .2;
            if (defaultScaling > 1) defaultScaling = 1;
            Apply(false);
        }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Any mouse button starts a drag; the press point and current offset are kept so each
            // move is measured from them rather than accumulated.
            startPoint = e.GetPosition(this);
            originalTranslation = new Point(translated.X, translated.Y);
            dragging = true;
        }

        /// <summary>
        /// Returns the largest Right and Bottom over all pieces, in grid coordinates without
        /// translated; (0,0) when there are no pieces.
        /// </summary>
        internal Point GetRightBottom()
        {
            Point res = new Point(0, 0);
            foreach(var item in pieces)
            {
                if (item.Right > res.X) res.X = item.Right;
                if (item.Bottom > res.Y) res.Y = item.Bottom;
            }
            return res;
        }
        public CanvasCreator()
        {
        }

        public CanvasCreator(string filename)
        {
            // FileName starts empty, so any non-empty name is passed on; a file that does not
            // exist leaves the canvas without an image.
            if (FileName != filename)
                SetFileName(filename);
        }

        /// <summary>
        /// Drops the preview bitmap and forces a collection; Apply then returns early until
        /// SetFileName loads an image again.
        /// </summary>
        public void FreeMemory()
        {
            bmp = null;
            GC.Collect();
        }

        /// <summary>
        /// Returns the full paths of the JPEGs written, or an empty array if any step throws. In
        /// the template %n is the file name without extension, %i the piece number, %t the count,
        /// %fw and %fh the piece size and %s the border; for piece 1 of 6 of foto.jpg at 30×20 with
        /// border 2 the default gives foto_P1di6_F30x20_(T2cm).
        /// </summary>
        public string[] RenderPieces(string folder, string filename_template = "%n_P%idi%t_F%fwx%fh_(T%scm)")
        {
            List<String> res = new List<string>();
            try
            {
                BitmapImage bmp2 = new BitmapImage();
                bmp2.BeginInit();
                // Reloads the file at full size, because the preview bitmap is decoded down to
                // 1920 px high.
                bmp2.UriSource = new Uri(FileName);
                bmp2.CacheOption = BitmapCacheOption.OnLoad;
                bmp2.EndInit();
                double scale = 1;
                // Maps canvas units to source pixels only when the layout transform is a
                // ScaleTransform; otherwise canvas coordinates are used as pixels. A 6000 px high
                // image on a canvas 1920 units high gives a factor of 3.125.
                if (this.LayoutTransform != null && this.LayoutTransform is ScaleTransform)
                {
                    scale *= bmp2.PixelHeight / this.ActualHeight;
                }
                if (bmp2.CanFreeze) bmp2.Freeze();


                int i = 0;
                int tot = pieces.Count;
                string filename = Path.GetFileNameWithoutExtension(FileName);
                try
                {
                    foreach (var item in pieces)
                    {
                        i++;
                        string fName = folder + @"\" +
                            ReplaceFnameInfo(filename_template, i, tot, filename, default_piece_width, default_piece_height, border);

                        // Border width in canvas units, from the border's share of one piece's
                        // height plus both borders; paddingX keeps the same ratio across. With a
                        // 240-unit cell, 20 cm pieces and a 2 cm border, paddingY is 240 / 24 × 2
                        // = 20.
                        double paddingY = (((single_piece_height) / (default_piece_height + border*2)) * border);
                        double paddingX = paddingY * ((single_piece_width) / (single_piece_height));

                        // Padding is subtracted only while the corner stays above 0; the size then
                        // grows by the padding and is clamped so the crop stays inside the bitmap.
                        int X = (int)((translated.X + item.X - ((translated.X + item.X - paddingX > 0) ? paddingX : 0)) * scale);
                        int Y = (int)((translated.Y + item.Y - ((translated.Y + item.Y - paddingY > 0) ? paddingY : 0)) * scale);
                        int Width = (int)((item.Width + paddingX) * scale) > bmp2.PixelWidth ? bmp2.PixelWidth : (int)((item.Width + paddingX) * scale);
                        int Height = (int)((item.Height + paddingY) * scale) > bmp2.PixelHeight ? bmp2.PixelHeight : (int)((item.Height + paddingY) * scale);
                        if (X + Width > bmp2.PixelWidth) Width = bmp2.PixelWidth - X;
                        if (Y + Height > bmp2.PixelHeight) Height = bmp2.PixelHeight - Y;

                        CroppedBitmap cp = new CroppedBitmap(bmp2,
                            new Int32Rect(X, Y,
                            Width, Height)); // region of the original image
                        
                        double imageAspect = (double)cp.PixelWidth / (double)cp.PixelHeight;

                        // Target height in pixels over the crop's. For example, 24 cm at 200 DPI is
                        // 1889.8 px, and a 945 px crop gives 2.0.
                        double resizeAmount = ((default_piece_height+border*2)) / 2.54 * RenderingDPI / cp.PixelHeight;

                        TransformedBitmap tb = new TransformedBitmap(cp, new ScaleTransform(resizeAmount, resizeAmount));
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(tb));
                        FileStream fs = new FileStream(fName + ".jpg", FileMode.Create);
                        encoder.Save(fs);
                        fs.Close();

                        // The file is rewritten in place, first through Resample at RenderingDPI
                        // and then through Annotate with the file name as text; border sizes go
                        // from centimetres to pixels, so 2 cm at 200 DPI is 157 px after
                        // truncation.
                        GarvaNex.ImagingWrapper.Utility.Resample(fName + ".jpg", fName + ".jpg", RenderingDPI, true, true);
                        int backborderPX = (int)((backborder) / 2.54 * RenderingDPI);
                        int borderPX = (int)((border) / 2.54 * RenderingDPI);
                        GarvaNex.ImagingWrapper.Utility.Annotate(fName + ".jpg", fName + ".jpg", 
                            System.IO.Path.GetFileName(fName), backborderPX, borderPX, true, true);

                        cp = null;
                        tb = null;

                        res.Add(fName + ".jpg");
                    }
                    bmp2 = null;
                }
                catch(Exception)
                {
                    res.Clear();
                }

            }
            catch (Exception)
            {
                res.Clear();
            }

            return res.ToArray();
        }

        /// <summary>
        /// Substitutes placeholders in a fixed order with plain string replacement; numbers use the
        /// current culture's ToString, so a fractional size follows that culture's decimal
        /// separator.
        /// </summary>
        private string ReplaceFnameInfo(string pattern, int current, int totals, string fname, double width, double height, double bordo)
        {
            string res = pattern;
            res = res.Replace("%n", fname);
            res = res.Replace("%i", current.ToString());
            res = res.Replace("%t", totals.ToString());
            res = res.Replace("%fw", width.ToString());
            res = res.Replace("%fh", height.ToString());
            res = res.Replace("%s", ((bordo)).ToString());
            return res;
        }

        public void SetFileName(string filename)
        {
            // A missing file is ignored and the current image, FileName and grid stay as they
            // were.
            if(File.Exists(filename))
            {
                if (bmp != null) {
                    bmp = null;
                    GC.Collect(); 
                }
                // OnLoad caching reads the whole file during EndInit so the file is not held open,
                // and with only DecodePixelHeight set the preview is 1920 px high with
                // proportional width.
                bmp = new BitmapImage();
                (bmp as BitmapImage).BeginInit();
                (bmp as BitmapImage).UriSource = new Uri(filename);
                (bmp as BitmapImage).CacheOption = BitmapCacheOption.OnLoad;
                (bmp as BitmapImage).CreateOptions = BitmapCreateOptions.None;
                (bmp as BitmapImage).DecodePixelHeight = 1920;
                (bmp as BitmapImage).EndInit();
                FileName = filename;
                // Freezing makes the bitmap read-only before it goes into the brush; the canvas
                // then takes the bitmap's size in device-independent units, and Apply runs without
                // reset so the current offset is kept.
                if (bmp.CanFreeze) bmp.Freeze();
                this.Background = new ImageBrush(bmp) { Stretch = Stretch.Fill };
                this.Width = bmp.Width;
                this.Height = bmp.Height;
                this.InvalidateArrange();
                this.InvalidateMeasure();
                this.InvalidateVisual();
                Apply();
            }
        }

        /// <summary>
        /// Rebuilds the grid, returning unchanged when either count or piece size is 0 or no image
        /// is loaded. The cell aspect includes the border on both sides; cells first fill the
        /// canvas height and, if that grid is too wide, the width instead. For example, 30×20
        /// pieces with border 2 give 34/24 ≈ 1.417; on a 1000×600 canvas with 2 rows and 3 columns,
        /// 300-high cells would need 1275 width, so cells become 333.3 wide and 235.3 high before
        /// defaultScaling.
        /// </summary>
        public void Apply(bool reset = false)
        {
            if (row_pieces == 0 || col_pieces == 0 || bmp == null || default_piece_width == 0 || default_piece_height == 0) return;
            pieces.Clear();

            double ratio = ((default_piece_width + border*2) / (default_piece_height + border * 2));
            double photoRatio = default_piece_width / default_piece_height;

            single_piece_height = this.ActualHeight / row_pieces;
            single_piece_width = single_piece_height * ratio;

            if(single_piece_width * col_pieces > this.ActualWidth)
            {
                single_piece_width = this.ActualWidth / col_pieces;
                single_piece_height = single_piece_width * (1.0 / ratio);
            }

            single_piece_width *= defaultScaling;
            single_piece_height *= defaultScaling;

            // Border thickness in canvas units for the shaded band in OnRender; a 333.3-wide cell
            // with 34 cm total width gives about 19.6 for a 2 cm border.
            border_width = (single_piece_width / (default_piece_width + border*2)) * border;

            for (int i2 = 0; i2 < row_pieces; i2++)
            {
                for (int i = 0; i < col_pieces; i++)
                {
                    pieces.Add(new Rect(i * single_piece_width, i2 * single_piece_height, single_piece_width, single_piece_height));
                }
            }
            // With reset the grid is centred on the canvas; otherwise translated is left
            // unchanged.
            if (reset)
            {
                translated.X = (this.ActualWidth - single_piece_width * col_pieces) / 2;
                translated.Y = (this.ActualHeight - single_piece_height * row_pieces) / 2;
            }
            this.InvalidateVisual();
        }
        /// <summary>
        /// Cell size from the last Apply, also read by the drag bounds and the shaded margins in
        /// OnRender.
        /// </summary>
        private double single_piece_height = 0;
        private double single_piece_width = 0;
        private double border_width = 0;
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            
            int id = 0, tot = pieces.Count;
            double scale = 1;
            // Dividing by the layout zoom keeps the 12-unit label at the same on-screen size
            // however the canvas is scaled.
            if (this.LayoutTransform != null && this.LayoutTransform is ScaleTransform)
            {
                scale = 1 / (this.LayoutTransform as ScaleTransform).ScaleX;
            }

            foreach (var piece in pieces)
            {
                id++;
                // Each piece gets a black outline and a white one inset by 1 unit so the edge
                // shows on dark and light images; the label reads like "pz. 2/6 (30x20 cm)".
                dc.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Black,1), new Rect(piece.X+translated.X, piece.Y+translated.Y,piece.Width-1,piece.Height-1));

                dc.DrawRectangle(Brushes.Transparent, new Pen(Brushes.White, 1), new Rect(piece.X+1 + translated.X, piece.Y+1 + translated.Y, piece.Width-2, piece.Height-2));

                string txt;
                txt = "pz. "
                    + id.ToString() + "/" + tot.ToString()
                    + " (" + default_piece_width.ToString() + "x" + default_piece_height.ToString() + " cm)";

                var text2Render = new FormattedText(
                    txt,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                12*scale, Brushes.Black
                );
                var text2Render2 = new FormattedText(
                    txt,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                12*scale, Brushes.White);

                // A label wider than its piece is drawn at 80% size; it is not measured again.
                if(text2Render.Width > piece.Width)
                {
                    text2Render.SetFontSize(12 * scale * 0.8);
                    text2Render2.SetFontSize(12 * scale * 0.8);
                }
                
                // The pen is centred on the rectangle's edge, so insetting by half its width keeps
                // the translucent border band inside the piece.
                dc.DrawRectangle(Brushes.Transparent, new Pen(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), border_width), new Rect(piece.X + translated.X+ border_width/2, piece.Y +translated.Y+ border_width/2, piece.Width - border_width, piece.Height - border_width));

                // The black copy, drawn 1 unit up and left of the white one, acts as a shadow.
                dc.DrawText(
                     text2Render,
                     new Point(piece.X + translated.X + 4, piece.Y + translated.Y + 4));
                dc.DrawText(
                    text2Render2,
                    new Point(piece.X + translated.X +5, piece.Y + translated.Y +5));

            }
            // Covers the four margins outside the grid with black at alpha 200, each only when its
            // size is positive; the left and right bands span the full height and overlap the top
            // and bottom bands at the corners.
            var aBrush = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));
            try
            {
                if (translated.X > 0)
                    dc.DrawRectangle(aBrush, new Pen(), new Rect(0, 0, translated.X, this.ActualHeight));
            }
            catch
            {
            }
            try
            {
                if (this.ActualWidth - (translated.X + single_piece_width*col_pieces) > 0)
                    dc.DrawRectangle(aBrush, new Pen(), new Rect(translated.X + single_piece_width*col_pieces, 0, this.ActualWidth - (translated.X + single_piece_width * col_pieces), this.ActualHeight));
            }
            catch
            {
            }
            try
            {
                if (translated.Y > 0)
                    dc.DrawRectangle(aBrush, new Pen(), new Rect(0, 0, this.ActualWidth, translated.Y));
            }
            catch
            {
            }
            try
            {
                if (this.ActualHeight - (translated.Y + single_piece_height*row_pieces) > 0)
                    dc.DrawRectangle(aBrush, new Pen(), new Rect(0, translated.Y + single_piece_height * row_pieces, this.ActualWidth, this.ActualHeight - (translated.Y + single_piece_height * row_pieces)));
            }
            catch
            {
            }
        }
    }
}
