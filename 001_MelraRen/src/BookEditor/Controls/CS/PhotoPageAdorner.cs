/*
 * Draws overlay visuals on top of a photo page element: an optional background bitmap, dashed
 * safety-margin rectangles with a shaded band, a page frame, dashed vertical rulers and three
 * caption text blocks below the page. OnRender adds more on top of these: a numbered grid of equal
 * divisions, magnet guide lines, and dimension rulers labelled in centimetres. The child elements
 * live in one VisualCollection, which WPF reaches through VisualChildrenCount and GetVisualChild.
 * Property setters only store a value and invalidate arrange or visual, so ArrangeOverride and
 * OnRender do the actual placement and drawing on the next layout pass. When the item canvas has a
 * ScaleTransform as its LayoutTransform, the inverse scale keeps strokes, fonts and captions at a
 * constant on-screen size while zooming.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;



namespace MelraRen.BookEditor.Controls.CS
{
    public class PhotoPageAdorner : Adorner
    {
        /// <summary>
        /// Holds every child visual. Index order is drawing order, so the image added first in the
        /// constructor sits beneath the margins, the frame and the captions.
        /// </summary>
        VisualCollection _vc;
        UIElement _adornerElement;
        /// <summary>
        /// The item canvas. Its LayoutTransform drives the zoom compensation, and its Width and
        /// Height size the division grid and limit the safety margin.
        /// </summary>
        Canvas _cnv;

        /// <summary>
        /// The division grid is drawn only when _divide is true and both counts are nonzero.
        /// </summary>
        bool _divide = false;
        int _divide_rows = 0;
        int _divide_cols = 0;

        /// <summary>
        /// Brush for ruler lines, ruler labels and caption text. RulerColor replaces it.
        /// </summary>
        SolidColorBrush _penColor = Brushes.White;


        /// <summary>
        /// These four colours are read only by SetupBasic, which each colour setter calls again to
        /// rebuild the brushes.
        /// </summary>
        Color clr_secmargin = Colors.Cyan;
        Color clr_secmargin2 = Colors.Cyan;
        Color clr_pageborder = Colors.Black;
        Color clr_secmargin_fill = Colors.Gray;

        public Color ColorSecMarginFill
        {
            get { return clr_secmargin_fill; }
            set { clr_secmargin_fill = value; SetupBasic(); }
        }

        public Color ColorPageBorder
        {
            get { return clr_pageborder; }
            set { clr_pageborder = value; SetupBasic(); }
        }

        public Color ColorSecMargin
        {
            get { return clr_secmargin; }
            set { clr_secmargin = value; SetupBasic(); }
        }
        public Color ColorSecMargin2
        {
            get { return clr_secmargin2; }
            set { clr_secmargin2 = value; SetupBasic(); }
        }

        /// <summary>
        /// Hides with Hidden rather than Collapsed, so the elements keep their layout slots while
        /// invisible.
        /// </summary>
        public void ToggleVisibility(bool isvisible)
        {
            Visibility vis; if (isvisible) vis = Visibility.Visible; else vis = Visibility.Hidden;
            // Kept for the arrange, which shows the margin line and safety borders again
            _hidden = !isvisible;
            
            border.Visibility = vis;
            border2.Visibility = vis;
            border3.Visibility = vis;
            border_1.Visibility = vis;
            brd_x.Visibility = vis;
            imgDisplay.Visibility = vis;
            _mainTitle.Visibility = vis;
            _leftTitle.Visibility = vis;
            _rightTitle.Visibility = vis;

            this.InvalidateArrange();
        }

        /// <summary>
        /// Reassigns stroke, brush and thickness on the overlay shapes. It only sets properties, so
        /// repeated calls from the constructor and the colour setters are harmless.
        /// </summary>
        void SetupBasic()
        {
            // StrokeDashArray is in units of StrokeThickness, so {3,3} at thickness 3 gives 9-unit
            // dashes with 9-unit gaps.
            border.StrokeDashArray = new DoubleCollection(new double[] { 3, 3 });
            border.Stroke = new SolidColorBrush(clr_secmargin) { Opacity = 1 };
            border.StrokeThickness = 3;

            border2.StrokeDashArray = new DoubleCollection(new double[] { 3, 3 });
            // An offset of one dash length puts border2's dashes in border's gaps, so the safety
            // line alternates between the two colours.
            border2.StrokeDashOffset = 3;
            border2.Stroke = new SolidColorBrush(clr_secmargin2) { Opacity = 0.6 };
            border2.StrokeThickness = 3;

            border3.Stroke = new SolidColorBrush(clr_pageborder);
            border3.StrokeThickness = 1;

            // ArrangeOverride sets this border's thickness to securityBorder, so the fill shades
            // the band between the page edge and the safety rectangle.
            border_1.BorderBrush = new SolidColorBrush(clr_secmargin_fill) { Opacity = 0.9 };
            border_1.IsHitTestVisible = false;

            brd_x.BorderBrush = new SolidColorBrush(clr_pageborder);
            brd_x.BorderThickness = new Thickness(2);
            // A negative margin equal to the thickness pushes the 2-unit frame just outside the
            // arranged page rectangle.
            brd_x.Margin = new Thickness(-2);
        }

        /// <summary>
        /// Setting this re-arranges the adorner, because ArrangeOverride picks the image source and
        /// its rotation.
        /// </summary>
        public BitmapSource DisplayLayer
        {
            get { return _displayLayer; }
            set { _displayLayer = value; this.InvalidateArrange(); }
        }

        /// <summary>
        /// The divide settings redraw through InvalidateVisual, because OnRender draws the grid.
        /// </summary>
        public bool Divide
        {
            get { return _divide; }
            set { _divide = value; this.InvalidateVisual(); }
        }

        public int DivideRows
        {
            get { return _divide_rows; }
            set { _divide_rows = value; this.InvalidateVisual(); }
        }

        public int DivideCols
        {
            get { return _divide_cols; }
            set { _divide_cols = value; this.InvalidateVisual(); }
        }

        /// <summary>
        /// Builds a new brush rather than mutating the old one, then applies it to the captions as
        /// well as to the rulers drawn in OnRender.
        /// </summary>
        public Color RulerColor
        {
            get { return _penColor.Color; }
            set
            {
                _penColor = new SolidColorBrush(value);
                this.InvalidateVisual();
                _mainTitle.Foreground = _penColor;
                _leftTitle.Foreground = _penColor;
                _rightTitle.Foreground = _penColor;
            }
        }

        public bool ShowPageRulers
        {
            get { return showPageRulers; }
            // Sets isChangedRule so the next OnRender draws the rulers even without a new arrange
            // pass.
            set { showPageRulers = value; this.isChangedRule = true; InvalidateVisual(); }
        }

        public bool MarginLine
        {
            get { return marginLine; }
            set { marginLine = value; this.InvalidateArrange(); }
        }

        Rectangle border = new Rectangle();
        Rectangle border2 = new Rectangle();
        Rectangle border3 = new Rectangle();
        System.Windows.Controls.Border border_1 = new System.Windows.Controls.Border();
        System.Windows.Controls.Border brd_x = new System.Windows.Controls.Border();
        /// <summary>
        /// Stretch.Fill forces the bitmap to the adorner's exact size, so its aspect ratio is not
        /// preserved.
        /// </summary>
        System.Windows.Controls.Image imgDisplay = new System.Windows.Controls.Image() { IsHitTestVisible = false,Stretch=Stretch.Fill };

        System.Windows.Controls.TextBlock _mainTitle = new TextBlock() { IsHitTestVisible = false, FontSize = 10,Text="" };
        System.Windows.Controls.TextBlock _leftTitle = new TextBlock() { IsHitTestVisible = false, FontSize = 10, Text = "" };
        System.Windows.Controls.TextBlock _rightTitle = new TextBlock() { IsHitTestVisible = false, FontSize = 10, Text = "" };

        /// <summary>
        /// Holds one dashed Line per VerticalRulers entry, at the same index. ArrangeOverride pairs
        /// each one with a companion Line whose Tag holds that index.
        /// </summary>
        IList<Line> verticalLines = new List<Line>();

        bool marginLine = false;    //Línea vertical que divide las dos hojas
        bool _hidden = false;
        bool showPageRulers = true;
        BitmapSource _displayLayer = null;

        double securityBorder = 0;  //Guías para la zona de seguridad de corte y confianza
        /// <summary>
        /// Width of the safety margin in adorner units. ArrangeOverride shows the margin rectangles
        /// only when the value is positive and fits the half-size limits.
        /// </summary>
        public double SecurityBorder
        {
            get { return securityBorder; }
            set { securityBorder = value; this.InvalidateArrange(); }
        }

        ObservableCollection<double> _verticalRulers = new ObservableCollection<double>();
        /// <summary>
        /// Entries are fractions of the page width: ArrangeOverride multiplies them by W, so 0.5 on
        /// a width of 800 gives x = 400. OnRender measures between consecutive entries from the
        /// right edge leftward, so its segment lengths are positive only when the entries are
        /// ascending.
        /// </summary>
        public ObservableCollection<double> VerticalRulers { get { return _verticalRulers; } }

        /// <summary>
        /// The canvas argument is kept for zoom compensation and grid sizing. The adorned element
        /// is later cast to PhotoPage by TransformToRealSize.
        /// </summary>
        public PhotoPageAdorner(UIElement adornerElement, Canvas itemCanvas)
            : base(adornerElement)
        {

            _adornerElement = adornerElement;
            _vc = new VisualCollection(this);
            _cnv = itemCanvas;
            
            
            this.AllowDrop = true;

            // Styles the shapes before they join the visual collection.
            SetupBasic();

            VerticalRulers.CollectionChanged += VerticalRulers_CollectionChanged;
            // The order of these Add calls sets the z-order: image, dashed margins, page border,
            // shaded band, frame, then the captions on top.
            _vc.Add(imgDisplay);
            _vc.Add(border);
            _vc.Add(border2);
            _vc.Add(border3);

            _vc.Add(border_1);
            _vc.Add(brd_x);

            _vc.Add(_leftTitle);
            _vc.Add(_rightTitle);
            _vc.Add(_mainTitle);

        }

        public string MainTitleText { get { return _mainTitle.Text; } set { _mainTitle.Text = value; this.InvalidateArrange(); } }
        public string LeftTitleText { get { return _leftTitle.Text; } set { _leftTitle.Text = value; this.InvalidateArrange(); } }
        public string RightTitleText { get { return _rightTitle.Text; } set { _rightTitle.Text = value; this.InvalidateArrange(); } }

        #region Reglas Verticales
        /// <summary>
        /// Rebuilds the ruler lines from scratch on any change. It first removes each old line and
        /// its tagged companion, then creates one fresh line per value. The fresh lines get no
        /// coordinates here; ArrangeOverride sets them.
        /// </summary>
        void VerticalRulers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            //Eliminar las líneas que habían
            foreach (Line line in verticalLines)
            {
                Line lineTmp = null;
                // Every child in _vc is a FrameworkElement, so the loop can use that type for all
                // of them.
                foreach (FrameworkElement fe in _vc)
                {
                    if (fe.GetType() == typeof(Line))
                    {
                        if (((Line)fe).Tag != null)
                        {
                            // The Tag holds the index that ArrangeOverride gave the companion. It
                            // is compared with the old line's index before verticalLines is
                            // cleared.
                            if (int.Parse(((Line)fe).Tag.ToString()) == verticalLines.IndexOf(line))
                                lineTmp = (Line)fe;
                        }
                    }
                }

                if (lineTmp != null)
                    _vc.Remove(lineTmp);


                if (_vc.Contains(line))
                    _vc.Remove(line);
            }

            //Limpiar la colección vertical de líneas, ya que se tienen que redibujar de nuevo.
            verticalLines.Clear();

            //Dibujar las nuevas líneas
            foreach (double rul in VerticalRulers)
            {
                Line newline = new Line() { Stroke = Brushes.Black, Opacity = 0.6, StrokeThickness = 2, StrokeDashArray = new DoubleCollection(new double[] { 3, 3 }) };
                verticalLines.Add(newline);
                // New lines go at the end of the collection, so they draw above the captions and
                // the frame.
                _vc.Add(verticalLines[verticalLines.Count - 1]);
            }

            // Also renders again, for the ruler marks drawn in OnRender
            this.InvalidateVisual();
        }
        #endregion

        /// <summary>
        /// WPF walks children only through this count and GetVisualChild. Anything not in _vc is
        /// neither rendered nor hit-tested.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                return _vc.Count;
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            Visual result = _vc[index];
            return result;
        }

        #region Setup and Basic Events

        /// <summary>
        /// Set by EnableMagnetLine and cleared by DisableMagnetLines. OnRender reads it to decide
        /// whether to draw the guides.
        /// </summary>
        private bool isMagneting = false;
        /// <summary>
        /// Gates ruler drawing in OnRender. Each arrange pass and ShowPageRulers set it, and
        /// OnRender clears it after drawing.
        /// </summary>
        bool isChangedRule = false;

        protected override Size ArrangeOverride(Size finalSize)
        {

            double W = finalSize.Width;
            double H = finalSize.Height;

            base.ArrangeOverride(finalSize);

            MatrixTransform inverse = null;
            // inv is the inverse horizontal zoom factor. A ScaleTransform of 2 gives 0.5, and it
            // stays 1 when there is no zoom.
            double inv = 1;
            if (_cnv.LayoutTransform.GetType() == typeof(ScaleTransform))
            {
                // The inverse goes on the page border and the captions so they keep their
                // on-screen size as the canvas zooms. The try keeps inv at 1 if reading the matrix
                // throws.
                inverse = (MatrixTransform)(_cnv.LayoutTransform as ScaleTransform).Inverse;
                border3.LayoutTransform = inverse;
                _mainTitle.LayoutTransform = inverse;
                _leftTitle.LayoutTransform = inverse;
                _rightTitle.LayoutTransform = inverse;
                try
                {
                    inv = inverse.Matrix.M11;
                }
                catch { }
            }

            
            // The source is cleared first, so the image shows nothing unless a layer is set below.
            imgDisplay.Source = null;
            if (_displayLayer != null)
            {
                
                double adorner_ratio = W / H;
                double picture_ratio = (double)(_displayLayer.PixelWidth) / (_displayLayer.PixelHeight);
                // Rotates when the page and the bitmap differ in orientation. For example, an
                // 800x600 page (ratio 1.33) with a 2000x3000 bitmap (ratio 0.67) gets a -90° turn.
                // A ratio of exactly 1 never triggers rotation.
                if ((adorner_ratio > 1 && picture_ratio < 1) || (adorner_ratio < 1 && picture_ratio > 1))
                {
                    imgDisplay.Source = new TransformedBitmap(_displayLayer, new RotateTransform(-90));
                }
                else
                {
                    imgDisplay.Source = _displayLayer;
                }

                
                
                imgDisplay.Stretch = Stretch.Fill;
                imgDisplay.Width = W; imgDisplay.Height = H;


                imgDisplay.Arrange(new Rect(0, 0, W, H));
            }
            else
            {
                //No layer
                imgDisplay.Arrange(new Rect(0, 0, 0, 0));
            }

            // Every arrange pass requests that OnRender draw the rulers again.
            isChangedRule = true;

            // border3 is shown only when marginLine is set, and then still respects _hidden.
            if (marginLine)
            {
                border3.Visibility = _hidden ? Visibility.Hidden : Visibility.Visible;
                border3.Arrange(new Rect(0, 0, W, H));
            }
            else
            {
                border3.Visibility = Visibility.Hidden;
            }


            if (securityBorder > 0)
            {
                // Only safety margins up to half the canvas height and half the width are arranged.
                if (securityBorder <= _cnv.Height / 2 && securityBorder <= W / 2)
                {
                    // When securityBorder exceeds the limit, this block is skipped and the three
                    // elements keep their previous visibility and placement.
                    border.Visibility = _hidden ? Visibility.Hidden : Visibility.Visible;
                    border2.Visibility = _hidden ? Visibility.Hidden : Visibility.Visible;
                    border_1.Visibility = _hidden ? Visibility.Hidden : Visibility.Visible;

                    // Example: securityBorder 20 on an 800x600 page gives the dashed rectangle
                    // (20, 20, 760, 560). border_1 covers the full page with a 20-unit border that
                    // shades the outer band.
                    border.Arrange(new Rect(securityBorder, securityBorder, W - securityBorder * 2, H - securityBorder * 2));
                    border2.Arrange(new Rect(securityBorder, securityBorder, W - securityBorder * 2, H - securityBorder * 2));
                    border_1.BorderThickness = new Thickness(securityBorder);
                    border_1.Arrange(new Rect(0, 0, W, H));
                }
            }
            else
            {
                border.Visibility = Visibility.Hidden;
                border2.Visibility = Visibility.Hidden;
                border_1.Visibility = Visibility.Hidden;
            }


            #region Vertical rules

            // Each ruler line runs from y = -25, above the page into the ruler area, down to the
            // page bottom, at x = fraction × W.
            foreach (Line line in verticalLines)
            {
                line.Y1 = -25;
                line.Y2 = H;
                line.X1 = VerticalRulers[verticalLines.IndexOf(line)] * W;
                line.X2 = VerticalRulers[verticalLines.IndexOf(line)] * W;
                line.Arrange(new Rect(0, 0, W, H));

                Line lineTmp = null;
                foreach (FrameworkElement fe in _vc)
                {
                    if (fe.GetType() == typeof(Line))
                    {
                        if (((Line)fe).Tag != null)
                        {
                            if (int.Parse(((Line)fe).Tag.ToString()) == verticalLines.IndexOf(line))
                                lineTmp = (Line)fe;
                        }
                    }
                }

                // A line with no tagged companion gets one. The companion copies the dash pattern
                // with an offset of one dash length, so together the two lines read as continuous.
                if (lineTmp == null)
                {
                    Line linat = new Line();
                    linat.Stroke = Brushes.Black;
                    linat.StrokeDashArray = line.StrokeDashArray;
                    linat.StrokeThickness = line.StrokeThickness;
                    linat.StrokeDashOffset = 3;
                    linat.Opacity = line.Opacity;
                    // The index stored here is how VerticalRulers_CollectionChanged finds and
                    // removes this companion.
                    linat.Tag = verticalLines.IndexOf(line);

                    _vc.Add(linat);

                    lineTmp = linat;

                }
                lineTmp.Y1 = -25;
                lineTmp.Y2 = H;
                lineTmp.X1 = VerticalRulers[verticalLines.IndexOf(line)] * W;
                lineTmp.X2 = VerticalRulers[verticalLines.IndexOf(line)] * W;
                lineTmp.Arrange(new Rect(0, 0, W, H));
            }

            #endregion

            brd_x.Arrange(new Rect(0, 0, W, H));

            _mainTitle.InvalidateMeasure();
            _leftTitle.InvalidateMeasure();
            _rightTitle.InvalidateMeasure();

            double dY = 0;

            if (inv > 0)
            {
                // Caption slots are the measured text size times inv, so the inverse
                // LayoutTransform brings them back to screen size. For example, text 60 wide at
                // zoom 2 gets a 30-unit slot, which renders 60 pixels wide.
                Size leftsize = new Size(_leftTitle.ActualWidth * inv, _leftTitle.ActualHeight * inv);
                Size rightsize = new Size(_rightTitle.ActualWidth * inv, _rightTitle.ActualHeight * inv);

                // The left caption is centred in the left half and the right caption in the right
                // half, 6 units below the page. With W = 800 and a left width of 100, x = (400 -
                // 100) / 2 = 150.
                _leftTitle.Arrange(new Rect((W / 2 - leftsize.Width) / 2, H + 6, leftsize.Width, leftsize.Height));
                _rightTitle.Arrange(new Rect(W / 2 + (W / 2 - rightsize.Width) / 2, H + 6, rightsize.Width, rightsize.Height));

                Size mainsize = new Size(_mainTitle.ActualWidth * inv, _mainTitle.ActualHeight * inv);

                // The main caption is centred across the full width at H + 9. dY is 0 here, so it
                // has no effect.
                _mainTitle.Arrange(new Rect((W - mainsize.Width) / 2, H + 9 + dY, mainsize.Width, mainsize.Height));
            }



            return finalSize;
        }

        #endregion

        #region Drawing Rulers and Magnet Lines
        /// <summary>
        /// Draws everything that is not a child element: the division grid, the magnet guides and
        /// the dimension rulers. Each size is run through the zoom inverse.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            MatrixTransform inverse = null;
            if (_cnv.LayoutTransform.GetType() == typeof(ScaleTransform))
            {
                inverse = (MatrixTransform)(_cnv.LayoutTransform as ScaleTransform).Inverse;
            }

            //Dividir la página en partes iguales
            if (_divide && _divide_cols != 0 && _divide_rows != 0)
            {
                // Transforming (18, 0) by the inverse scales the font against the zoom. At zoom 2
                // it becomes 9 units, which renders as 18 pixels. A negative result falls back to
                // 18.
                double fontsize = 18;
                if (inverse != null)
                    fontsize = inverse.Transform(new Point(fontsize, 0)).X;

                if (fontsize < 0) fontsize = 18;

                double line_size = 10;
                if (inverse != null)
                    line_size = inverse.Transform(new Point(10, 0)).X;

                SolidColorBrush br = new SolidColorBrush(Colors.LightGray) { Opacity = 0.5 };

                //SOLO COLUMNAS
                double cmov = 0; double col_width = _cnv.Width / _divide_cols;
                // A band of width line_size is drawn at each column boundary that is less than the
                // canvas width. With a width of 900 and 3 columns, bands land at 300 and 600,
                // while the step reaching 900 is not drawn. Rows follow the same rule.
                for (int q = 0; q < _divide_cols; q++)
                {
                    cmov += col_width;
                    if (cmov < _cnv.Width)
                        drawingContext.DrawRectangle(br, new Pen(), new Rect(cmov - line_size / 2, 0, line_size, this._cnv.Height));
                }

                //SOLO FILAS
                double rmov = 0.0d; double row_height = _cnv.Height / _divide_rows;
                for (int q = 0; q < _divide_rows; q++)
                {
                    rmov += row_height;
                    if (rmov < _cnv.Height)
                    {
                        drawingContext.DrawRectangle(br, new Pen(), new Rect(0, rmov - line_size / 2, _cnv.Width, line_size));
                    }
                }

                // Cells are numbered from 1 in row-major order. Each label is centred in its cell
                // at x = (k + 0.5) × col_width and y = (i + 0.5) × row_height, less half the text
                // size.
                int count_labels = 0;
                for (int i = 0; i < _divide_rows; i++)
                {
                    for (int k = 0; k < _divide_cols; k++)
                    {
                        count_labels++;

                        FormattedText txt = new FormattedText((count_labels).ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), fontsize, br);

                        Point pt = new Point(col_width + k * col_width - col_width / 2 - txt.Width / 2, row_height + (i * row_height) - row_height/2 - txt.Height/2);
                        drawingContext.DrawText(txt, pt);
                    }
                }
            }
            //Fin


            if (isMagneting)
            {
                Pen pen = new Pen();
                Pen pen2 = new Pen();
                pen.DashStyle = new DashStyle(new DoubleCollection(new double[] { 3, 3 }), 0);
                pen.Brush = new SolidColorBrush(Colors.Blue) { Opacity = 0.9 };
                pen.Thickness = 2;
                if (inverse != null)
                    pen.Thickness = inverse.Transform(new Point(pen.Thickness, 0)).X;

                // The dash offset of 3 shifts the white dashes into the blue gaps, giving an
                // alternating guide line.
                pen2.DashStyle = new DashStyle(new DoubleCollection(new double[] { 3, 3 }), 3);
                pen2.Brush = new SolidColorBrush(Colors.White) { Opacity = 0.9 };
                pen2.Thickness = 2;
                if (inverse != null)
                    pen2.Thickness = inverse.Transform(new Point(pen2.Thickness, 0)).X;

                // Only a positive coordinate draws its guide, so passing 0 hides that axis.
                if (magnet_X > 0)
                {
                    drawingContext.DrawLine(pen, new Point(magnet_X, 0), new Point(magnet_X, RenderSize.Height));
                    drawingContext.DrawLine(pen2, new Point(magnet_X, 0), new Point(magnet_X, RenderSize.Height));
                }
                if (magnet_Y > 0)
                {
                    drawingContext.DrawLine(pen, new Point(0, magnet_Y), new Point(RenderSize.Width, magnet_Y));
                    drawingContext.DrawLine(pen2, new Point(0, magnet_Y), new Point(RenderSize.Width, magnet_Y));
                }
            }



            if (isChangedRule && showPageRulers)
            {
                double widened = this.RenderSize.Width;

                double line_size = 1;
                if (inverse != null)
                    line_size = inverse.Transform(new Point(line_size, 0)).X;

                // Despite the names, line_start_x is the y coordinate of the full-width dimension
                // line, and line_start_y is the x coordinate of the height line.
                double line_start_x = -27;
                double line_start_y = -20;

                // Walks the rulers from last to first. Each segment runs from ruler r to the
                // previous point, widened, starting at the right edge. Example: width 800 with
                // rulers [0.25, 0.5] gives segments 400–800 and 200–400 here, then 0–200 below.
                int r = VerticalRulers.Count - 1;
                while (!(r < 0))
                {
                    Point ptnext = new Point(widened, -20);
                    Point ptant = new Point(VerticalRulers[r] * this.RenderSize.Width, -20);

                    drawingContext.DrawLine(
                        new Pen(_penColor, line_size),
                        ptant, ptnext);

                    drawingContext.DrawLine(new Pen(_penColor, line_size), new Point(widened, -25), new Point(widened, -15));

                    FormattedText ftext = TextForRule(TransformToRealSize(widened - VerticalRulers[r] * this.RenderSize.Width).ToString());
                    Point ptext = new Point(VerticalRulers[r] * this.RenderSize.Width + (widened - VerticalRulers[r] * this.RenderSize.Width) / 2 - (ftext.Width / 2), -ftext.Height - 18);
                    drawingContext.DrawText(ftext, ptext);
                    widened = VerticalRulers[r] * this.RenderSize.Width;
                    r--;
                }


                if (VerticalRulers.Count > 0)
                {
                    Point ptari = new Point(widened, -20);
                    Point ptari2 = new Point(0, -20);

                    drawingContext.DrawLine(
                        new Pen(_penColor, line_size),
                        ptari2, ptari);

                    FormattedText ftext_first = TextForRule(TransformToRealSize(VerticalRulers[0] * this.RenderSize.Width).ToString());
                    Point ptext_first = new Point(VerticalRulers[0] * this.RenderSize.Width / 2 - (ftext_first.Width / 2), -ftext_first.Height - 18);
                    drawingContext.DrawText(ftext_first, ptext_first);

                    drawingContext.DrawLine(new Pen(_penColor, line_size), new Point(widened, -25), new Point(widened, -15));
                    drawingContext.DrawLine(new Pen(_penColor, line_size), new Point(0, -25), new Point(0, -15));

                    // When a segment row exists, the full-width line moves up by the label height
                    // minus 2. A 13-unit label moves it from -27 to -38, clearing the segment
                    // labels.
                    line_start_x -= ftext_first.Height - 2;
                }

                Point pt1 = new Point(this.RenderSize.Width, line_start_x);
                Point pt2 = new Point(0, line_start_x);
                drawingContext.DrawLine(new Pen(_penColor, line_size), pt2, pt1);
                FormattedText txt1 = TextForRule(TransformToRealSize(this.RenderSize.Width).ToString());
                Point pt1t = new Point(this.RenderSize.Width / 2 - txt1.Width / 2, line_start_x - txt1.Height - 2);
                drawingContext.DrawText(txt1, pt1t);


                drawingContext.DrawLine(
                    new Pen(_penColor, line_size),
                    new Point(0, line_start_x - 3), new Point(0, line_start_x + 3));

                drawingContext.DrawLine(
                    new Pen(_penColor, line_size),
                    new Point(this.RenderSize.Width, line_start_x - 3), new Point(this.RenderSize.Width, line_start_x + 3));


                Point pt2d1 = new Point(line_start_y, this.RenderSize.Height);
                Point pt2d2 = new Point(line_start_y, 0);
                drawingContext.DrawLine(new Pen(_penColor, line_size), pt2d2, pt2d1);
                // DrawText coordinates after this push are in rotated space, so the height label
                // reads bottom-to-top beside the left edge. Pop restores the unrotated space.
                drawingContext.PushTransform(new RotateTransform(-90));
                FormattedText txt2 = TextForRule(TransformToRealSize(this.RenderSize.Height).ToString());
                Point pt2t = new Point(-this.RenderSize.Height / 2 - txt2.Height - 2, line_start_y - 0 - txt2.Width / 2);
                drawingContext.DrawText(txt2, pt2t);
                drawingContext.Pop();


                drawingContext.DrawLine(
                    new Pen(_penColor, line_size),
                    new Point(line_start_y - 3, 0), new Point(line_start_y + 3, 0));

                drawingContext.DrawLine(
                    new Pen(_penColor, line_size),
                    new Point(line_start_y - 3, this.RenderSize.Height), new Point(line_start_y + 3, this.RenderSize.Height));

                isChangedRule = false;

            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Converts adorner units to centimetres using the ratio of PageSizeCentimeters.Height to
        /// the element's Height, rounded to 2 decimals. That one vertical ratio also converts
        /// widths. Example: 29.7 cm over 594 units gives 0.05, so 400 units become 20. The adorned
        /// element must be a PhotoPage or the cast throws.
        /// </summary>
        private double TransformToRealSize(double value)
        {
            double ratiovertical = ((PhotoPage)_adornerElement).PageSizeCentimeters.Height / ((PhotoPage)_adornerElement).Height;

            return Math.Round(ratiovertical * (value), 2);
        }

        /// <summary>
        /// Builds a label with " cm" appended, in Arial at 10 units scaled by the zoom inverse,
        /// using _penColor. A negative size falls back to 10.
        /// </summary>
        private FormattedText TextForRule(string txt)
        {
            MatrixTransform inverse = null;
            if (_cnv.LayoutTransform.GetType() == typeof(ScaleTransform))
            {
                inverse = (MatrixTransform)(_cnv.LayoutTransform as ScaleTransform).Inverse;
            }

            double font_size = 10;
            if (inverse != null)
                font_size = inverse.Transform(new Point(font_size, 0)).X;

            if (font_size < 0) font_size = 10;



            FormattedText ret = new FormattedText(txt + " cm",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                font_size,
                _penColor);

            return ret;
        }
        #endregion

        #region Magnet Lines

        /// <summary>
        /// Guide coordinates in adorner units, drawn by OnRender while isMagneting is set.
        /// </summary>
        double magnet_X;
        double magnet_Y;
        /// <summary>
        /// Returns without any change unless LicenseControl.isActivated() is true after the product
        /// is set.
        /// </summary>
        public void EnableMagnetLine(double m_X, double m_Y)
        {
            LicenseControl.SetProduct("bookeditor");
            if (!LicenseControl.isActivated()) return;

            magnet_X = m_X;
            magnet_Y = m_Y;
            isMagneting = true;
            InvalidateVisual();
        }

        public void DisableMagnetLines()
        {
            LicenseControl.SetProduct("bookeditor");
            if (!LicenseControl.isActivated()) return;

            isMagneting = false;
            InvalidateVisual();
        }

        #endregion
        
    }

}
