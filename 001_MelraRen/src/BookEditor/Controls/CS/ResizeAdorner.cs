using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelraRen.BookEditor.Controls.CS
{
    /// <summary>
    /// Selection adorner of one element of the page: a two-colour dashed outline, a move area,
    /// four corner handles to resize and a rotate handle above the element. It carries the
    /// element's context menu and reports the element's new rectangle after a move or resize.
    /// </summary>
    public class ResizeAdorner : Adorner
    {
        public delegate void RectangleChangedH(Rect coords, FrameworkElement elem);
        public event RectangleChangedH RectangleChanged;

        const double HandleSize = 10;

        VisualCollection _vc;
        PhotoPage _page;
        FrameworkElement _element;
        Rectangle line1 = new Rectangle() { IsHitTestVisible = false, StrokeThickness = 1 };
        Rectangle line2 = new Rectangle() { IsHitTestVisible = false, StrokeThickness = 1 };
        Thumb move = new Thumb() { Opacity = 0, Cursor = System.Windows.Input.Cursors.SizeAll };
        Thumb[] corners = new Thumb[4];
        RotateThumb rotate = new RotateThumb() { Width = HandleSize, Height = HandleSize };
        Rectangle water = new Rectangle() { IsHitTestVisible = false };

        Color _line1 = Colors.White;
        Color _line2 = Colors.Black;
        int _switchSize = 5;
        bool _visible, _droppable;

        public ResizeAdorner(PhotoPage page, FrameworkElement element, bool droppable, bool visible)
            : base(element)
        {
            _page = page;
            _element = element;
            _vc = new VisualCollection(this);
            // The water effect: the element mirrored just below it, fading out.
            water.Fill = new VisualBrush(element) { RelativeTransform = new ScaleTransform(1, -1, 0.5, 0.5) };
            water.OpacityMask = new LinearGradientBrush(Color.FromArgb(128, 0, 0, 0), Colors.Transparent, 90);
            _vc.Add(water);
            _vc.Add(line1);
            _vc.Add(line2);
            _vc.Add(move);
            move.DragStarted += (s, e) => _page.RaiseBeforeChange();
            move.DragDelta += Move_DragDelta;
            move.DragCompleted += (s, e) => FireResized();
            for (int i = 0; i < 4; i++)
            {
                Thumb t = new Thumb() { Width = HandleSize, Height = HandleSize, Tag = i, Cursor = i % 2 == 0 ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW };
                t.DragStarted += (s, e) => _page.RaiseBeforeChange();
                t.DragDelta += Corner_DragDelta;
                t.DragCompleted += (s, e) => FireResized();
                corners[i] = t;
                _vc.Add(t);
            }
            rotate.DataContext = element;
            rotate.Canvas = page;
            _vc.Add(rotate);
            SetupLines();
            if (droppable) ToggleVisibilityDroppable(true);
            else ToggleVisibility(visible);
        }

        public Color ColorLine1
        {
            get { return _line1; }
            set { _line1 = value; SetupLines(); }
        }

        public Color ColorLine2
        {
            get { return _line2; }
            set { _line2 = value; SetupLines(); }
        }

        public int ColorSwitchSize
        {
            get { return _switchSize; }
            set { _switchSize = value; SetupLines(); }
        }

        /// <summary>
        /// True while the mouse is over the adorned element or over this adorner.
        /// </summary>
        public bool IsMouseIn
        {
            get { return _element.IsMouseOver || IsMouseOver; }
        }

        void SetupLines()
        {
            // The second colour fills the gaps of the first, as on the page's safety line.
            line1.Stroke = new SolidColorBrush(_line1);
            line1.StrokeDashArray = new DoubleCollection(new double[] { _switchSize, _switchSize });
            line2.Stroke = new SolidColorBrush(_line2);
            line2.StrokeDashArray = new DoubleCollection(new double[] { _switchSize, _switchSize });
            line2.StrokeDashOffset = _switchSize;
        }

        /// <summary>
        /// Shows or hides the outline and the handles; locked moves, resizes and rotations get no
        /// handle.
        /// </summary>
        public void ToggleVisibility(bool isvisible)
        {
            _visible = isvisible;
            _droppable = false;
            UpdateVisibility();
        }

        /// <summary>
        /// Shows or hides only the outline, to mark the element as a drop target.
        /// </summary>
        public void ToggleVisibilityDroppable(bool isvisible)
        {
            _visible = isvisible;
            _droppable = isvisible;
            UpdateVisibility();
        }

        void UpdateVisibility()
        {
            bool handles = _visible && !_droppable;
            line1.Visibility = line2.Visibility = _visible ? Visibility.Visible : Visibility.Hidden;
            move.Visibility = handles && !PhotoPage.GetLockMove(_element) ? Visibility.Visible : Visibility.Hidden;
            foreach (Thumb t in corners)
                t.Visibility = handles && !PhotoPage.GetLockResize(_element) ? Visibility.Visible : Visibility.Hidden;
            rotate.Visibility = handles && !PhotoPage.GetLockRotate(_element) ? Visibility.Visible : Visibility.Hidden;
            InvalidateArrange();
        }

        void Move_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (PhotoPage.GetLockMove(_element)) return;
            // The drag is measured in the element's own axes, so a rotated element moves along the
            // mouse.
            Vector v = _element.RenderTransform.Value.Transform(new Vector(e.HorizontalChange, e.VerticalChange));
            Canvas.SetLeft(_element, Left + v.X);
            Canvas.SetTop(_element, Top + v.Y);
        }

        /// <summary>
        /// Corners 0..3 are top-left, top-right, bottom-right, bottom-left. With LockResizeStretch
        /// the element keeps its proportions. A text box's font is scaled with its height.
        /// </summary>
        void Corner_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (PhotoPage.GetLockResize(_element)) return;
            int corner = (int)((Thumb)sender).Tag;
            double w = Width0, h = Height0;
            double dx = corner == 0 || corner == 3 ? -e.HorizontalChange : e.HorizontalChange;
            double dy = corner < 2 ? -e.VerticalChange : e.VerticalChange;
            double nw = Math.Max(HandleSize, w + dx), nh = Math.Max(HandleSize, h + dy);
            if (PhotoPage.GetLockResizeStretch(_element))
                nh = nw * h / w;
            if (corner == 0 || corner == 3) Canvas.SetLeft(_element, Left + w - nw);
            if (corner < 2) Canvas.SetTop(_element, Top + h - nh);
            _element.Width = nw;
            _element.Height = nh;
            if (_element is TextBlock) ((TextBlock)_element).FontSize *= nh / h;
            if (_element is Grid) PhotoPage.ResetImagePos(PhotoPage.GetPhoto(_element), (Grid)_element);
        }

        double Left { get { double l = Canvas.GetLeft(_element); return double.IsNaN(l) ? 0 : l; } }
        double Top { get { double t = Canvas.GetTop(_element); return double.IsNaN(t) ? 0 : t; } }
        double Width0 { get { return double.IsNaN(_element.Width) ? _element.ActualWidth : _element.Width; } }
        double Height0 { get { return double.IsNaN(_element.Height) ? _element.ActualHeight : _element.Height; } }

        /// <summary>
        /// Raises RectangleChanged with the element's rectangle on the page.
        /// </summary>
        public void FireResized()
        {
            if (RectangleChanged != null)
                RectangleChanged(new Rect(Left, Top, Width0, Height0), _element);
        }

        /// <summary>
        /// Applies the element's UIOpacityMask image file as its photo's opacity mask, or clears
        /// the mask when there is no such file. The brush keeps the file's Uri, so the page's
        /// markup can be written and read back.
        /// </summary>
        public void UpdateOpacityMask()
        {
            Image photo = PhotoPage.GetPhoto(_element);
            if (photo == null) return;
            string mask = PhotoPage.GetUIOpacityMask(_element);
            if (String.IsNullOrEmpty(mask)) mask = PhotoPage.GetUIOpacityMask(photo);
            if (String.IsNullOrEmpty(mask) || !File.Exists(mask))
                photo.OpacityMask = null;
            else
            {
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                b.UriSource = new Uri(mask);
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.EndInit();
                photo.OpacityMask = new ImageBrush(b) { Stretch = Stretch.Fill };
            }
        }

        protected override int VisualChildrenCount
        {
            get { return _vc.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _vc[index];
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double w = AdornedElement.RenderSize.Width, h = AdornedElement.RenderSize.Height, s = HandleSize / 2;
            water.Visibility = PhotoPage.GetWaterEffect(_element) ? Visibility.Visible : Visibility.Collapsed;
            water.Arrange(new Rect(0, h, w, h));
            line1.Arrange(new Rect(0, 0, w, h));
            line2.Arrange(new Rect(0, 0, w, h));
            move.Arrange(new Rect(0, 0, w, h));
            Point[] at = { new Point(0, 0), new Point(w, 0), new Point(w, h), new Point(0, h) };
            for (int i = 0; i < 4; i++)
                corners[i].Arrange(new Rect(at[i].X - s, at[i].Y - s, HandleSize, HandleSize));
            rotate.Arrange(new Rect(w / 2 - s, -HandleSize * 3, HandleSize, HandleSize));
            return finalSize;
        }
    }
}
