/*
 * A WPF Image subclass that shows a picture file on a canvas, scaled from its physical size to the
 * canvas height. Setting SourceFile loads the bitmap, records its real size and DPI, and sizes the
 * element. Mouse enter and leave toggle a hover state, which brings the element to the front.
 * While hovered, OnRender draws a coloured border and builds a tooltip with size, page, coverage
 * and out-of-area errors. ReadXml and WriteXml save and restore the size, rotation, file and
 * position as a fixed sequence of elements.
 */
namespace GarvaNex
{
    using System;
    using System.Xml;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using System.Windows.Markup;
    using Microsoft.Win32;
    using System.Security.Cryptography;

    using System.Windows.Media.Effects;
    using GarvaNex.ImagingWrapper;
    using GarvaNex;

	/// <summary>
    /// Implements an image with more rendering features than WPF image element.
    /// </summary>
	[Serializable]
    public class ImageItem : Image, System.Xml.Serialization.IXmlSerializable
    {
        /// <summary>
        /// Routed with the Direct strategy, so only handlers attached to this element see it;
        /// SourcePropertyChanged raises it.
        /// </summary>
        public static readonly RoutedEvent SourceChangedEvent;

        /// <summary>
        /// Identifies the RealWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty RealWidthProperty;
        /// <summary>
        /// Identifies the RealHeight dependency property.
        /// </summary>
        public static readonly DependencyProperty RealHeightProperty;


        /// <summary>
        /// Filled by reference from Utility.LoadBitmapImage when SourceFile is set, and shown in
        /// the tooltip.
        /// </summary>
        public double Dpi
        {
            get { return _xdpi; }
        }

        public BitmapSource imageSource
        {
            get { return _imageSource; }
        }

        public string SourceFile
        {
            get { return _sourceFile; }
            set
            {
                // Reassigning the same path skips the reload and resize, but the coverage flag
                // below is still cleared.
                if (_sourceFile != value)
                {
                    _sourceFile = value;
         
                    // realSize and _xdpi are passed by reference, so this call fills the physical
                    // size used by the sizing and tooltip code.
                    _imageSource = Utility.LoadBitmapImage(_sourceFile, ref realSize, ref _xdpi, 1000);
                    this.Source = _imageSource;

                    SetRealWidth(this, realSize.Width);
                    SetRealHeight(this, realSize.Height);

                    Canvas p = this.Parent as Canvas;
                    // The height keeps the ratio of canvas height to folioHeight. For example,
                    // with a canvas Height of 600, a folioHeight of 30 and a real height of 10,
                    // the element is 200 high.
                    this.Height = (p.Height / folioHeight) * realSize.Height;
                    // The width follows the image aspect ratio: a real size of 15x10 with a height
                    // of 200 gives a width of 300.
                    this.Width = this.Height * (realSize.Width / realSize.Height);
                    // The rotated sizes are the unrotated ones swapped, as after a quarter turn.
                    rotatedHeight = this.Width;
                    rotatedWidth = this.Height;
                   
                    InvalidateVisual();
                }
                coverage_calculated = false;
            }
        }

        private bool _selected = false;

        double _xdpi = 0;
        public String SizeName { get; set; } = "Dimens.:";
        public String CoverName { get; set; } = "Spazio occupato:";
        public String JobName { get; set; } = "";

        public Double folioHeight { get; set; } = 0;

        string _sourceFile = "";
        Size realSize = new Size();
        BitmapSource _imageSource = null;
        public Boolean reloadSource { get; set; } = false;

        public Double rotatedWidth { get; set; } = 0;
        public Double rotatedHeight { get; set; } = 0;
        public Double rotationAngle { get; set; } = 0;

        public Double cyan_coverage { get; set; } = 0;
        public Double magenta_coverage { get; set; } = 0;
        public Double yellow_coverage { get; set; } = 0;
        public Double black_coverage { get; set; } = 0;
        public Double total_ink_coverage { get; set; } = 0;

        public int PageNumber { get; set; } = 0;

        public Boolean coverage_calculated { get; set; } = false;

        public ImageItem()
        {
            // The enter and leave handlers must stay paired: enter saves the z-index that leave
            // restores.
            MouseEnter += ImageItem_MouseEnter;
            MouseLeave += ImageItem_MouseLeave;
            MouseMove += ImageItem_MouseMove;
        }
        /// <summary>
        /// The z-index saved on mouse enter, so mouse leave can put the element back in its
        /// original stacking order.
        /// </summary>
        int _zindex = 0;
        static ImageItem()
        {
            SourceChangedEvent = EventManager.RegisterRoutedEvent("SourceChanged", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(ImageItem));

            RealWidthProperty = DependencyProperty.RegisterAttached("RealWidth", typeof(double), typeof(ImageItem),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
            RealHeightProperty = DependencyProperty.RegisterAttached("RealHeight", typeof(double), typeof(ImageItem),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

            // Hooks changes to the inherited Source property, so every assignment, from SourceFile
            // or ReadXml, passes through SourcePropertyChanged.
            Image.SourceProperty.OverrideMetadata(typeof(ImageItem), new FrameworkPropertyMetadata(SourcePropertyChanged));
        }

        public event RoutedEventHandler SourceChanged
        {
            add { AddHandler(SourceChangedEvent, value); }
            remove { RemoveHandler(SourceChangedEvent, value); }
        }

        static void SourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ImageItem imageExImpl = obj as ImageItem;
            if (imageExImpl != null)
            {
                // Only generate event if old value != new value
                if (e.OldValue != e.NewValue)
                {
                    imageExImpl.CalculateInkCoverage();

                    imageExImpl.RaiseEvent(new RoutedEventArgs(SourceChangedEvent));
                }
            }
        }

        void ImageItem_MouseMove(object sender, MouseEventArgs e)
        {
        }

        void ImageItem_MouseLeave(object sender, MouseEventArgs e)
        {
            _selected = false;
            Panel.SetZIndex(this, _zindex);
            InvalidateVisual();


        }


        void ImageItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // The z-index is saved before it is overwritten, and 9999 lifts the hovered image
            // above its siblings on the panel.
            _zindex = Panel.GetZIndex(this);
            _selected = true;
            Panel.SetZIndex(this, 9999);


            InvalidateVisual();
        }

        void CalculateInkCoverage()
        {
            // Returns at once when coverage is already flagged as calculated; SourceFile clears
            // the flag.
            if (coverage_calculated) return;
        }



        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // The border and tooltip are only produced while the mouse is over the element, so the
            // tooltip text is refreshed on hover.
            if (_selected)
            {

                double parent_width_to_image_ratio = this.ActualWidth / (this.Parent as FrameworkElement).ActualWidth;

                var parent_scaletrans = (this.Parent as FrameworkElement).LayoutTransform;
                double parent_scale_x = 1;
                if (parent_scaletrans != null && parent_scaletrans is ScaleTransform)
                {
                    parent_scale_x = 1.0 / (parent_scaletrans as ScaleTransform).ScaleX;
                }

                // The parent is cast to RulerCanvas, and heightLimit is scaled by 30 to give the
                // usable area height.
                double area_height = (this.Parent as RulerCanvas).heightLimit * 30;
                // With no height limit, the area height becomes the lowest bottom edge (Top +
                // Height) among the panel's children.
                if (area_height == 0)//auto-match
                {
                    foreach (FrameworkElement im in (this.Parent as Panel).Children)
                    {
                        if (im.Height + Canvas.GetTop(im) > area_height)
                            area_height = im.Height + Canvas.GetTop(im);
                    }

                }
                double area_width = (this.Parent as FrameworkElement).ActualWidth * area_height;
                double image_area_ratio = (this.ActualHeight / area_height);
                // This is the share of the area covered, as width fraction times height fraction.
                // For example, an image 200 wide on an 800-wide parent gives 0.25, and 300 high in
                // a 600 area gives 0.5, so the result is 12.5%.
                double cover_perc = Math.Round(parent_width_to_image_ratio * image_area_ratio * 100, 2);

                string wrong_printing_string = "";

                Color boundaries_color = System.Windows.Media.Color.FromArgb(200, 0, 150, 0);
                // A share above 100% marks the print as cut, turns the border red and appends an
                // error line.
                if (cover_perc > 100)
                {
                    boundaries_color = System.Windows.Media.Color.FromArgb(180, 255, 0, 0);
                    wrong_printing_string = "\nErrore: Stampa tagliata!";
                }
                // This check is independent of the coverage test, so both error lines can appear
                // together.
                if (Canvas.GetLeft(this) + this.Width > (this.Parent as FrameworkElement).Width
                    || Canvas.GetTop(this) + this.Height > (this.Parent as FrameworkElement).Height)
                {
                    wrong_printing_string += "\nErrore: Fuori area!";
                    boundaries_color = System.Windows.Media.Color.FromArgb(180, 255, 0, 0);
                }
                // Border
                dc.DrawRectangle(System.Windows.Media.Brushes.Transparent,
                    new Pen(new SolidColorBrush(boundaries_color), 4),
                    new Rect(0, 0, this.ActualWidth, this.ActualHeight));

                double real_w = GetRealWidth(this);
                double real_h = GetRealHeight(this);
                // Sizes are labelled in cm, the page is shown 1-based, and the CMYK lines are
                // added only when coverage_calculated is set.
                string tip_text = "File: " + Path.GetFileName(SourceFile) + "\n" + SizeName + " " + real_w + "x" + real_h + " (cm)  @ " + _xdpi  + " DPI \nPag: " + (PageNumber + 1) + "\n" + CoverName + " " + cover_perc + "%" + wrong_printing_string
                    + (coverage_calculated ? "\nCyan: " + cyan_coverage + "%\nMagenta: " + magenta_coverage + "%\nYellow: " + yellow_coverage + "%\nBlack: " + black_coverage + "%" : "");
                this.ToolTip = tip_text;
            }
        }



        /// <summary>
        /// Sets the value of the RealWidth attached property for the specified element.
        /// </summary>
        /// <param name="element">The element on which to set the property value.</param>
        /// <param name="value">The property value to set.</param>
        public static void SetRealWidth(UIElement element, double value)
        {
            element.SetValue(RealWidthProperty, value);
        }

        /// <summary>
        /// Gets the value of the RealWidth attached property for the specified element.
        /// </summary>
        /// <param name="element">The element from which to read the property value.</param>
        /// <returns>The property value for the element.</returns>
        public static double GetRealWidth(UIElement element)
        {
            // The stored value keeps full precision, but readers get it rounded to 2 decimals;
            // this includes WriteXml.
            return Math.Round((Double)element.GetValue(RealWidthProperty),2);
        }

        /// <summary>
        /// Sets the value of the RealHeight attached property for the specified element.
        /// </summary>
        /// <param name="element">The element on which to set the property value.</param>
        /// <param name="value">The property value to set.</param>
        public static void SetRealHeight(UIElement element, double value)
        {
            element.SetValue(RealHeightProperty, value);


        }

        /// <summary>
        /// Gets the value of the RealHeight attached property for the specified element.
        /// </summary>
        /// <param name="element">The element from which to read the property value.</param>
        /// <returns>The property value for the element.</returns>
        public static double GetRealHeight(UIElement element)
        {
            return Math.Round((Double)element.GetValue(RealHeightProperty), 2);
        
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// Each ReadInnerXml moves the reader past the current element, so the chain of checks
        /// consumes consecutive elements. They are only read when they arrive in the same order
        /// WriteXml writes them, and an element out of order is skipped by the checks.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.Read())
            {
                if (reader.LocalName == "RealHeight") SetRealHeight(this, Double.Parse(reader.ReadInnerXml()));
                if (reader.LocalName == "RealWidth") SetRealWidth(this, Double.Parse(reader.ReadInnerXml()));
                if (reader.LocalName == "JobName") JobName = reader.ReadInnerXml();
                if (reader.LocalName == "rotationAngle") rotationAngle = Double.Parse(reader.ReadInnerXml());
                // The SourceFile setter runs here, which loads the bitmap and resizes the element
                // from the parent canvas.
                if (reader.LocalName == "SourceFile") SourceFile = reader.ReadInnerXml();
                if (reader.LocalName == "Width") this.Width = Double.Parse(reader.ReadInnerXml());
                if (reader.LocalName == "Height") this.Height = Double.Parse(reader.ReadInnerXml());
                if (reader.LocalName == "Left") Canvas.SetLeft(this, Double.Parse(reader.ReadInnerXml()));
                if (reader.LocalName == "Top") Canvas.SetTop(this, Double.Parse(reader.ReadInnerXml()));
                // This consumes the end tag of the wrapping element after its children.
                reader.ReadEndElement();
            }
            else
            {
                // Nothing intelligent to do, so we'll just return here
            }

            // This is a fallback load, used only when the file exists and no Source has been set
            // yet.
            if (File.Exists(SourceFile))
            {
                if (Source == null)
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, and IgnoreImageCache forces a
                    // fresh decode instead of a cached copy of the same URI.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Load a scaled down image
                    bitmap.UriSource = new Uri(SourceFile);
                    // Decoding at 700 pixels high keeps memory low. The aspect ratio is preserved
                    // because only the height is given.
                    bitmap.DecodePixelHeight = 700;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.EndInit();
                    this.Source = bitmap;
                    //rotate if rotated
                    if (rotationAngle != 0)
                        this.Source = new TransformedBitmap((BitmapSource)this.Source, new RotateTransform(rotationAngle));
                }
            }


        }

        /// <summary>
        /// The element order here is the order ReadXml expects. Numbers use current-culture
        /// formatting, matching Double.Parse on reading.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteElementString("RealHeight", GetRealHeight(this).ToString());
            writer.WriteElementString("RealWidth", GetRealWidth(this).ToString());
            writer.WriteElementString("JobName", JobName);
            writer.WriteElementString("rotationAngle", rotationAngle.ToString());
            writer.WriteElementString("SourceFile", SourceFile);
            writer.WriteElementString("Width",this.Width.ToString());
            writer.WriteElementString("Height", this.Height.ToString());
            writer.WriteElementString("Left",Canvas.GetLeft(this).ToString());
            writer.WriteElementString("Top",  Canvas.GetTop(this).ToString());


        }

    }
}
