using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelraRen.BookEditor.Controls.CS
{
    public partial class PhotoPage : Canvas, IDisposable, INotifyPropertyChanged
    {
        private MenuItem mezza_pagina = new MenuItem(), pagina_intera = new MenuItem(), imposta_sfondo = new MenuItem();
        private double magnet_X, magnet_Y;
        private Size _pageSizeCentimeters;

        public event SelectionChangedH SelectionChanged;
        public event BeforeChangeH BeforeChange;
        public event EventHandler AddLayout;

        /// <summary>
        /// The page adorner (margins, rulers, display layer) is created with the page and joins
        /// the adorner layer once the page is in a visual tree.
        /// </summary>
        private void CreatePageAdorner()
        {
            pageAdo = new PhotoPageAdorner(this, this);
            Loaded += (s, e) =>
            {
                AdornerLayer al = AdornerLayer.GetAdornerLayer(this);
                if (pageAdo != null && al != null && (al.GetAdorners(this) == null || !al.GetAdorners(this).Contains(pageAdo)))
                    al.Add(pageAdo);
            };
        }

        private bool is_ctrl_pressed
        {
            get { return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<FrameworkElement> SelectedObjects
        {
            get { return selectedObjects.OfType<FrameworkElement>().ToList(); }
        }

        public int DecodePixelHeight
        {
            get { return _decodepixelHeight; }
            set { _decodepixelHeight = value; }
        }

        public int OutputDPI { get; set; }

        /// <summary>
        /// Page size in centimetres; the page itself is sized at 96 units per inch.
        /// </summary>
        public Size PageSizeCentimeters
        {
            get { return _pageSizeCentimeters; }
            set
            {
                _pageSizeCentimeters = value;
                // A page saved before any size was set carries 0 x 0 and keeps its own size.
                if (value.Width <= 0 || value.Height <= 0) return;
                Width = value.Width / 2.54 * 96;
                Height = value.Height / 2.54 * 96;
            }
        }

        /// <summary>
        /// The product's mask, shown over the whole page by a child Image named "masklayer" that
        /// lets clicks through. The child, not this property, is what the page's markup keeps.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BitmapSource LayerMask
        {
            get { return layerMask; }
            set
            {
                layerMask = value;
                foreach (FrameworkElement k in this.Children.OfType<FrameworkElement>().Where(c => c.Name.ToLower().StartsWith("masklayer")).ToList())
                    this.Children.Remove(k);
                mLay = null;
                if (value == null) return;
                mLay = new Image() { Name = "masklayer", Source = value, Stretch = Stretch.Fill, Width = this.Width, Height = this.Height, IsHitTestVisible = false };
                Canvas.SetLeft(mLay, 0);
                Canvas.SetTop(mLay, 0);
                string file = SourceFile(value);
                if (file != null) SetImageUri(mLay, file);
                this.Children.Add(mLay);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BitmapSource LayerDisplayPersistent
        {
            get { return _layerDisplay; }
            set { _layerDisplay = value; }
        }

        public Color color_pageborder { set { pageAdo.ColorPageBorder = value; } }
        public Color color_secmargin { set { pageAdo.ColorSecMargin = value; } }
        public Color color_secmargin2 { set { pageAdo.ColorSecMargin2 = value; } }
        public Color color_secmarginfill { set { pageAdo.ColorSecMarginFill = value; } }
        public Color color_object_line1 { set { _clr_line1 = value; } }
        public Color color_object_line2 { set { _clr_line2 = value; } }
        public int color_switch_size { set { _clr_switch_size = value; } }

        public void SetRulerColor(Color color)
        {
            pageAdo.RulerColor = color;
        }

        public void SetDisplayLayer(BitmapSource layer)
        {
            pageAdo.DisplayLayer = layer;
        }

        public BitmapSource GetDisplayLayer()
        {
            return pageAdo.DisplayLayer;
        }

        public void RaiseBeforeChange()
        {
            if (BeforeChange != null) BeforeChange();
        }

        protected void OnAddLayout(PhotoPage page)
        {
            if (AddLayout != null) AddLayout(page, EventArgs.Empty);
        }

        /// <summary>
        /// The rotation and scale that turn the image's base bitmap into what is shown: child 0 is
        /// a RotateTransform, child 1 a ScaleTransform. A copy is returned, so callers can change it.
        /// </summary>
        public static TransformGroup GetTransformedBitmap(Image img)
        {
            TransformGroup g = (img.Source as TransformedBitmap)?.Transform as TransformGroup;
            if (g != null && g.Children.Count == 2 && g.Children[0] is RotateTransform && g.Children[1] is ScaleTransform)
                return g.Clone();
            g = new TransformGroup();
            g.Children.Add(new RotateTransform(0));
            g.Children.Add(new ScaleTransform(1, 1));
            return g;
        }

        /// <summary>
        /// Fits the photo to its frame: it fills the frame, keeps its proportions and is centred,
        /// and the frame clips what overflows.
        /// </summary>
        public static void ResetImagePos(Image img, Grid frame)
        {
            if (img == null || frame == null) return;
            img.Stretch = Stretch.UniformToFill;
            img.HorizontalAlignment = HorizontalAlignment.Center;
            img.VerticalAlignment = VerticalAlignment.Center;
            img.Margin = new Thickness(0);
            img.Width = frame.Width;
            img.Height = frame.Height;
        }

        /// <summary>
        /// The photo of a frame: the last Image that is not a mask layer, or the element itself
        /// when it is an Image.
        /// </summary>
        internal static Image GetPhoto(FrameworkElement frame)
        {
            if (frame is Image) return (Image)frame;
            Image img = null;
            if (frame is Grid)
                foreach (FrameworkElement k in ((Grid)frame).Children)
                    if (k is Image && !k.Name.ToLower().StartsWith("masklayer")) img = (Image)k;
            return img;
        }

        /// <summary>
        /// The file a bitmap was loaded from through its UriSource, or null.
        /// </summary>
        static string SourceFile(BitmapSource source)
        {
            Uri u = (source as BitmapImage)?.UriSource;
            return u != null && u.IsAbsoluteUri && u.IsFile ? u.LocalPath : null;
        }

        internal static BitmapSource LoadBitmap(string file, int decodePixelHeight)
        {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                if (decodePixelHeight > 0) b.DecodePixelHeight = decodePixelHeight;
                b.StreamSource = stream;
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.EndInit();
                if (b.CanFreeze) b.Freeze();
                return b;
            }
        }

        public FrameworkElement BGLayer()
        {
            foreach (FrameworkElement k in this.Children)
            {
                if (k.Name.ToLower().StartsWith("bglayer")) return k;
            }
            return null;
        }

        /// <summary>
        /// Puts the image file on the background layer, which covers the page behind every other
        /// element; the layer is created the first time.
        /// </summary>
        public void SetBackgroundLayer(string uri, double opacity)
        {
            if (String.IsNullOrEmpty(uri) || !File.Exists(uri)) return;
            Grid bg = BGLayer() as Grid;
            if (bg == null)
            {
                bg = new Grid() { Name = "bglayer", ClipToBounds = true };
                bg.Children.Add(new Image());
                this.Children.Insert(0, bg);
            }
            Image img = GetPhoto(bg);
            img.Source = LoadBitmap(uri, _decodepixelHeight);
            SetImageUri(bg, uri);
            bg.Opacity = opacity;
            bg.Width = this.Width;
            bg.Height = this.Height;
            Canvas.SetLeft(bg, 0);
            Canvas.SetTop(bg, 0);
            bg.SendToBack();
            ResetImagePos(img, bg);
        }

        public void AddImage(string file, out Grid panel)
        {
            panel = null;
            if (!File.Exists(file)) return;
            AddImage(LoadBitmap(file, _decodepixelHeight), out panel);
            if (panel != null) SetImageUri(panel, file);
        }

        /// <summary>
        /// Adds a photo frame: a Grid holding the Image at Children[0], centred on the page at half
        /// its height with the picture's proportions.
        /// </summary>
        public void AddImage(BitmapSource source, out Grid panel)
        {
            panel = null;
            if (!_canAddElements || source == null) return;
            RaiseBeforeChange();
            Image img = new Image() { Source = source };
            panel = new Grid() { ClipToBounds = true };
            panel.Children.Add(img);
            panel.Height = this.Height / 2;
            panel.Width = panel.Height * source.Width / source.Height;
            Canvas.SetLeft(panel, (this.Width - panel.Width) / 2);
            Canvas.SetTop(panel, (this.Height - panel.Height) / 2);
            ResetImagePos(img, panel);
            string file = SourceFile(source);
            if (file != null) SetImageUri(panel, file);
            this.Children.Add(panel);
            _haschanged = true;
        }

        /// <summary>
        /// Puts another photo file in an existing frame. Unless keepRotation is set, the new photo
        /// starts unrotated; its scale is kept either way.
        /// </summary>
        public void ReplaceImage(string file, FrameworkElement frame, bool keepRotation)
        {
            Image img = GetPhoto(frame);
            if (img == null || !File.Exists(file)) return;
            RaiseBeforeChange();
            BitmapSource b = LoadBitmap(file, _decodepixelHeight);
            if (keepRotation)
            {
                img.Source = new TransformedBitmap(b, GetTransformedBitmap(img));
            }
            else
            {
                SetImageRotateAngle(img, 0);
                TransformGroup g = GetTransformedBitmap(img);
                ((RotateTransform)g.Children[0]).Angle = 0;
                img.Source = new TransformedBitmap(b, g);
            }
            SetImageUri(frame, file);
            ResetImagePos(img, frame as Grid);
            _haschanged = true;
        }

        /// <summary>
        /// Turns the frame's photo by 90 degrees clockwise, rebuilding it from its base bitmap.
        /// </summary>
        public void Rotate90(FrameworkElement frame)
        {
            Image img = GetPhoto(frame);
            if (img == null || !(img.Source is BitmapSource)) return;
            RaiseBeforeChange();
            double angle = (GetImageRotateAngle(img) + 90) % 360;
            TransformGroup g = GetTransformedBitmap(img);
            ((RotateTransform)g.Children[0]).Angle = angle;
            BitmapSource b = img.Source is TransformedBitmap ? ((TransformedBitmap)img.Source).Source : (BitmapSource)img.Source;
            img.Source = new TransformedBitmap(b, g);
            SetImageRotateAngle(img, angle);
            ResetImagePos(img, frame as Grid);
            _haschanged = true;
        }

        /// <summary>
        /// Gives the frame the photo's proportions, keeping its height unless it would then be
        /// wider than the page.
        /// </summary>
        public void AdattaDistorci(FrameworkElement frame)
        {
            Grid d = frame as Grid;
            Image i = GetPhoto(d);
            if (i == null || i.Source == null) return;
            d.Width = i.Source.Width / i.Source.Height * d.Height;
            if (d.Width > this.Width)
            {
                d.Width = this.Width;
                d.Height = (i.Source.Height / i.Source.Width) * d.Width;
            }
            ResetImagePos(i, d);
        }

        private FrameworkElement MenuTarget(RoutedEventArgs e)
        {
            ContextMenu cn = (ContextMenu)((FrameworkElement)e.Source).Parent;
            return (FrameworkElement)((Adorner)cn.PlacementTarget).AdornedElement;
        }

        private void elimina_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe2 = MenuTarget(e);
            RaiseBeforeChange();
            DestroyAdorners(fe2);
            this.Children.Remove(fe2);
            selectedObjects.Remove(fe2);
            _haschanged = true;
            if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs(SelectedEvent, new List<object>(), new List<object>(selectedObjects)));
        }

        private void copia_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(XamlWriter.Save(MenuTarget(e)));
        }

        private void taglia_Click(object sender, RoutedEventArgs e)
        {
            copia_Click(sender, e);
            elimina_Click(sender, e);
        }

        private void portaavanti_Click(object sender, RoutedEventArgs e)
        {
            RaiseBeforeChange();
            MenuTarget(e).BringToFront();
            _haschanged = true;
        }

        private void portadietro_Click(object sender, RoutedEventArgs e)
        {
            RaiseBeforeChange();
            MenuTarget(e).SendToBack();
            // The background layer stays the lowest.
            if (BGLayer() != null) BGLayer().SendToBack();
            _haschanged = true;
        }

        /// <summary>
        /// Removes the frame's border, its overlay rectangles and mask layers, and its opacity mask,
        /// leaving the photo alone.
        /// </summary>
        private void togli_cornice_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe2 = MenuTarget(e);
            if (fe2.GetType() == typeof(Grid))
            {
                RaiseBeforeChange();
                Grid g = (Grid)fe2;
                Image photo = GetPhoto(g);
                foreach (FrameworkElement k in g.Children.OfType<FrameworkElement>().ToList())
                {
                    if (k != photo && (k is Border || k is Rectangle || k.Name.ToLower().StartsWith("masklayer")))
                        g.Children.Remove(k);
                }
                SetUIOpacityMask(g, null);
                _haschanged = true;
            }
        }
    }
}
