/*
 * A scroll viewer for a drawing surface that pans when the user drags with the left button, keeps
 * two ruler strips lined up with its scroll offsets, and redraws its content and rulers when zoom
 * or marker values change. Ruler settings live in attached properties on the viewer.
 * HorizontalRuler and VerticallRuler read them back through their templated parent each time they
 * render. Every scroll change pushes the viewer's offsets into the template parts
 * PART_HorizontalRulerScrollViewer and PART_VerticalRulerScrollViewer, so the rulers follow the
 * content. When the extent changes, the viewer can also shift its offsets so that a remembered
 * point on the content stays under the mouse or at the viewport centre.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GarvaNex
{
    public class RulerScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Point on the content that was at the viewport centre. When no mouse anchor is set,
        /// ScrollChanged re-centres on it after an extent change and keeps it for later changes.
        /// </summary>
        private Point? lastCenterPositionOnTarget;
        /// <summary>
        /// Point on the content that was under the mouse. It takes priority over the centre anchor
        /// and is cleared after one extent change uses it.
        /// </summary>
        private Point? lastMousePositionOnTarget;
        /// <summary>
        /// Viewport-relative position of the last drag step. It is non-null only between a
        /// left-button press inside the viewport and its release, and MouseMove pans only while it
        /// is set.
        /// </summary>
        private Point? lastDragPoint;

        /// <summary>
        /// Pixels per ruler unit at ZoomFactor 1 on the vertical ruler; multiplied by ZoomFactor,
        /// it gives the spacing of the numbered marks.
        /// </summary>
        public static readonly DependencyProperty RulerVerticalCentimetersProperty =
   DependencyProperty.RegisterAttached("RulerVerticalCentimeters",
                                                 typeof(double),
                                                 typeof(RulerScrollViewer),
                                                 new PropertyMetadata(20.0));
        /// <summary>
        /// Horizontal counterpart of RulerVerticalCentimeters, with the same default of 20 pixels
        /// per unit.
        /// </summary>
        public static readonly DependencyProperty RulerHorizontalCentimetersProperty =
           DependencyProperty.RegisterAttached("RulerHorizontalCentimeters",
                                                         typeof(double),
                                                         typeof(RulerScrollViewer),
                                                         new PropertyMetadata(20.0));
        /// <summary>
        /// Content position, in unzoomed units, of the horizontal marker line; HorizontalRuler
        /// draws the line at XMark × ZoomFactor.
        /// </summary>
        public static readonly DependencyProperty XMarkProperty =
            DependencyProperty.RegisterAttached("XMark",
                                                          typeof(double),
                                                          typeof(RulerScrollViewer),
                                                          new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty YMarkProperty =
    DependencyProperty.RegisterAttached("YMark",
                                                  typeof(double),
                                                  typeof(RulerScrollViewer),
                                                  new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Scale applied to ruler spacing and marker positions. AffectsRender makes a change re-run
        /// this viewer's OnRender, which in turn invalidates the RulerCanvas content.
        /// </summary>
        public static readonly DependencyProperty ZoomFactorProperty =
DependencyProperty.RegisterAttached("ZoomFactor",
                                              typeof(double),
                                              typeof(RulerScrollViewer),
                                              new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Makes the default style lookup use this type, so a theme style keyed by
        /// RulerScrollViewer supplies the template that holds the ruler parts.
        /// </summary>
        static RulerScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RulerScrollViewer),
                new FrameworkPropertyMetadata(typeof(RulerScrollViewer)));
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Removing the handler before adding it keeps ScrollChanged subscribed only once when
            // the template is applied again.
            ScrollChanged -= new ScrollChangedEventHandler(RulerScrollViewer_ScrollChanged);
            ScrollChanged += new ScrollChangedEventHandler(RulerScrollViewer_ScrollChanged);

            // Preview button events tunnel down to this viewer before its child elements see them,
            // so a drag can start over any content.
            this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(RulerScrollViewer_PreviewMouseLeftButtonDown);
            this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(RulerScrollViewer_PreviewMouseLeftButtonUp);
            this.MouseMove += new MouseEventHandler(RulerScrollViewer_MouseMove);


        }

        private void RulerScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (lastDragPoint.HasValue)
            {
                Point posNow = e.GetPosition(this);

                // Example: the pointer moves from (100,100) to (110,95), giving dX 10 and dY -5.
                // The horizontal offset drops by 10 and the vertical offset rises by 5, so the
                // content moves with the pointer.
                double dX = posNow.X - lastDragPoint.Value.X;
                double dY = posNow.Y - lastDragPoint.Value.Y;

                // Storing the new point before scrolling makes each move scroll by the step since
                // the last event, not since the press.
                lastDragPoint = posNow;

                ScrollToHorizontalOffset(HorizontalOffset - dX);
                ScrollToVerticalOffset(VerticalOffset - dY);
            }
        }

        private void RulerScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Cursor = new Cursor(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\hand-open.cur");

            // Releasing capture and clearing lastDragPoint ends panning; MouseMove does nothing
            // until the next accepted press.
            this.ReleaseMouseCapture();
            lastDragPoint = null;
        }

        private void RulerScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point fermoPoint = e.GetPosition(this);
            // A press beyond the viewport's width or height does not start a drag. The X test is
            // inclusive and the Y test is not.
            if (fermoPoint.X <= this.ViewportWidth && fermoPoint.Y < this.ViewportHeight)
            {
                this.Cursor = new Cursor(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\hand-closed.cur");

                lastDragPoint = fermoPoint;
                // Capture keeps MouseMove and the button-up coming to this viewer even when the
                // pointer leaves it.
                Mouse.Capture(this);
            }
        }

        private void RulerScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Template parts are looked up again on every scroll change, and a missing part is
            // simply skipped.
            ScrollViewer horizontalViewer = Template.FindName("PART_HorizontalRulerScrollViewer",
                                                            this) as ScrollViewer;
            if (horizontalViewer != null)
            {
                horizontalViewer.ScrollToHorizontalOffset(HorizontalOffset);
                horizontalViewer.InvalidateVisual();
            }

            ScrollViewer verticalViewer = Template.FindName("PART_VerticalRulerScrollViewer",
                                                            this) as ScrollViewer;
            if (verticalViewer != null)
            {
                // The vertical ruler's content is invalidated on every scroll because
                // VerticallRuler reads VerticalOffset to choose which marks to draw.
                verticalViewer.ScrollToVerticalOffset(VerticalOffset);
                (verticalViewer.Content as UIElement)?.InvalidateVisual();
            }
            RulerScrollViewer sender2 = this;
            // Content must be a FrameworkElement; any other content type makes this cast throw.
            FrameworkElement fo = (FrameworkElement)Content;
            // If there's a relevant change in scroll extents, follow that change
            if ((e.ExtentHeightChange != 0.0) || (e.ExtentWidthChange != 0.0))
            {
                // Anchor positions before and after the extent change, both in content
                // coordinates. They stay null when neither anchor field is set, and then no
                // correction is made.
                Point? targetBefore = null;
                Point? targetNow = null;

                if (!lastMousePositionOnTarget.HasValue)
                {
                    if (lastCenterPositionOnTarget.HasValue)
                    {
                        Point centerOfViewport = new Point(sender2.ViewportWidth / 2,
                                                           sender2.ViewportHeight / 2);
                        Point centerOfTargetNow =
                              sender2.TranslatePoint(centerOfViewport, fo);

                        targetBefore = lastCenterPositionOnTarget;
                        targetNow = centerOfTargetNow;
                    }
                }
                else
                {
                    // The mouse anchor is consumed here, so only the first extent change after it
                    // was recorded uses it.
                    targetBefore = lastMousePositionOnTarget;
                    targetNow = Mouse.GetPosition(fo);

                    lastMousePositionOnTarget = null;
                }

                if (targetBefore.HasValue)
                {
                    // The anchor's drift in content coordinates is converted to scroll units using
                    // the ratio of the extent to the content's declared Width or Height.
                    double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                    double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                    // Example: an extent 2000 wide on content with Width 1000 gives multiplicatorX
                    // 2, so a 15-pixel drift of the anchor moves HorizontalOffset back by 30.
                    double multiplicatorX = e.ExtentWidth / fo.Width;
                    double multiplicatorY = e.ExtentHeight / fo.Height;

                    double newOffsetX = sender2.HorizontalOffset -
                                        dXInTargetPixels * multiplicatorX;
                    double newOffsetY = sender2.VerticalOffset -
                                        dYInTargetPixels * multiplicatorY;

                    // An unset (NaN) Width or Height on the content makes the ratio NaN, and the
                    // method then returns without scrolling.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                    {
                        return;
                    }

                    sender2.ScrollToHorizontalOffset(newOffsetX);
                    sender2.ScrollToVerticalOffset(newOffsetY);
                }
            }
        }

        /// <summary>
        /// Plain attached-property accessors. Unlike SetXMark, SetYMark and SetZoomFactor, they do
        /// no extra redraw or offset sync.
        /// </summary>
        public static void SetRulerVerticalCentimeters(UIElement element, Double value)
        {
            element.SetValue(RulerVerticalCentimetersProperty, value);
        }
        public static Double GetRulerVerticalCentimeters(UIElement element)
        {
            return (Double)element.GetValue(RulerVerticalCentimetersProperty);
        }
        public static void SetRulerHorizontalCentimeters(UIElement element, Double value)
        {
            element.SetValue(RulerHorizontalCentimetersProperty, value);
        }

        public static Double GetRulerHorizontalCentimeters(UIElement element)
        {
            return (Double)element.GetValue(RulerHorizontalCentimetersProperty);
        }

        /// <summary>
        /// Besides storing the value, this redraws the horizontal ruler and re-syncs its offset.
        /// The element is used as a RulerScrollViewer, and the horizontal ruler part is expected to
        /// hold a HorizontalRuler.
        /// </summary>
        public static void SetXMark(UIElement element, Double value)
        {
            element.SetValue(XMarkProperty, value);

            var sv = element as RulerScrollViewer;
            ScrollViewer horizontalViewer = sv.Template.FindName("PART_HorizontalRulerScrollViewer",
                                                           sv) as ScrollViewer;
            if (horizontalViewer != null)
            {
                (horizontalViewer.Content as HorizontalRuler).InvalidateVisual();
                horizontalViewer.ScrollToHorizontalOffset(sv.HorizontalOffset);
            }
        }

        public static Double GetXMark(UIElement element)
        {
            return (Double)element.GetValue(XMarkProperty);
        }

        /// <summary>
        /// Vertical counterpart of SetXMark. It has the same expectations on element, with a
        /// VerticallRuler in the vertical ruler part.
        /// </summary>
        public static void SetYMark(UIElement element, Double value)
        {
            element.SetValue(YMarkProperty, value);

            var sv = element as RulerScrollViewer;
            ScrollViewer verticalViewer = sv.Template.FindName("PART_VerticalRulerScrollViewer",
                                                                   sv) as ScrollViewer;
            if (verticalViewer != null)
            {
                (verticalViewer.Content as VerticallRuler).InvalidateVisual();
                verticalViewer.ScrollToVerticalOffset(sv.VerticalOffset);
            }
        }
        public static Double GetYMark(UIElement element)
        {
            return (Double)element.GetValue(YMarkProperty);
        }


        /// <summary>
        /// Redraws and re-syncs both rulers, because zoom changes the spacing on each axis; the
        /// content itself is redrawn through AffectsRender and OnRender.
        /// </summary>
        public static void SetZoomFactor(UIElement element, Double value)
        {
            element.SetValue(ZoomFactorProperty, value);
            var sv = element as RulerScrollViewer;
            ScrollViewer horizontalViewer = sv.Template.FindName("PART_HorizontalRulerScrollViewer",
                                                                   sv) as ScrollViewer;
            if (horizontalViewer != null)
            {
                (horizontalViewer.Content as HorizontalRuler).InvalidateVisual();
                horizontalViewer.ScrollToHorizontalOffset(sv.HorizontalOffset);
            }


            ScrollViewer verticalViewer = sv.Template.FindName("PART_VerticalRulerScrollViewer",
                                                                   sv) as ScrollViewer;
            if (verticalViewer != null)
            {
                (verticalViewer.Content as VerticallRuler).InvalidateVisual();
                verticalViewer.ScrollToVerticalOffset(sv.VerticalOffset);
            }
        }
        public static Double GetZoomFactor(UIElement element)
        {
            return (Double)element.GetValue(ZoomFactorProperty);
        }


        /// <summary>
        /// Each render of the viewer also invalidates its content, which must be a RulerCanvas, so
        /// zoom changes reach the drawing surface.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            (this.Content as RulerCanvas).InvalidateVisual();
        }


    }


    public class HorizontalRuler : Control
    {

        /// <summary>
        /// Draws a light grey strip with numbered major marks, short grey minor marks and the XMark
        /// line, all spaced by settings read at render time.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {


            byte co = 245;
            // Settings come from the templated parent, which is expected to be the
            // RulerScrollViewer carrying the attached ruler properties.
            var sv = TemplatedParent as ScrollViewer;
            var zoomFactor = RulerScrollViewer.GetZoomFactor(sv);
            var xMark = RulerScrollViewer.GetXMark(sv);
            // Pixel distance between consecutive ruler units at the current zoom; for example, 20
            // × 1.5 gives 30.
            double offset = RulerScrollViewer.GetRulerHorizontalCentimeters(sv) * RulerScrollViewer.GetZoomFactor(sv);

            drawingContext.DrawRectangle(new SolidColorBrush(Color.FromRgb(co, co, co)), new Pen(), new Rect(0, 0, this.Width, this.Height));
            // step is a multiple of the unit size that thins the labels as zoom drops. Example:
            // with 20 units and zoom 0.5, step is 120 and offset is 10, so the test i*20 % 120 ==
            // 0 keeps i = 0, 6, 12, … and puts a label every 60 px.
            double step = RulerScrollViewer.GetRulerHorizontalCentimeters(sv);
            if (zoomFactor < 0.2) step *= 10;
            if (zoomFactor >= 0.2 && zoomFactor < 0.4) step *= 8;
            if (zoomFactor >= 0.4 && zoomFactor < 0.6) step *= 6;
            if (zoomFactor >= 0.6 && zoomFactor < 0.8) step *= 4;
            if (zoomFactor >= 0.8 && zoomFactor < 1) step *= 2;
            // The loop covers the ruler's whole ActualWidth, and each label shows the unit index
            // i, not a pixel value.
            for (int i = 0; i < this.ActualWidth / offset; i++)
            {
                if (zoomFactor >= 1 || (zoomFactor < 1 && i * RulerScrollViewer.GetRulerHorizontalCentimeters(sv) % step == 0))
                {


                    FormattedText text = new FormattedText(i.ToString(),
                                                  System.Globalization.CultureInfo.CurrentUICulture,
                                                  FlowDirection.LeftToRight,
                                                  new Typeface("Tahoma"), 8, Brushes.Black);
                    drawingContext.DrawText(text, new Point(i * offset + 2, 2));
                    drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(i * offset, 2), new Point(i * offset, 20));

                }
            }
            // For minor marks, offset is split into 8, 4 or 5 sub-steps only when zoom is strictly
            // between 0.6 and 0.8, strictly between 0.8 and 1, or above 1. At exactly 0.6, 0.8 or
            // 1, and below 0.6, it stays unchanged, so minor marks land on the major positions.
            if (zoomFactor > 0.6 && zoomFactor < 0.8) offset /= 8;
            if (zoomFactor > 0.8 && zoomFactor < 1) offset /= 4;
            if (zoomFactor > 1) offset /= 5;
            for (int i = 0; i < this.ActualWidth / offset; i++)
            {
                // The same multiple-of-step filter applies to the minor indices. At zoom 0.7 (step
                // 80, offset 14/8 = 1.75), a minor mark appears on every 4th sub-step, 7 px apart.
                if (zoomFactor >= 1 || (zoomFactor < 1 && i * RulerScrollViewer.GetRulerHorizontalCentimeters(sv) % step == 0))
                {


                    drawingContext.DrawLine(new Pen(Brushes.DarkGray, 1), new Point(i * offset, 16), new Point(i * offset, 20));
                }
            }

            // Marker line at XMark scaled by zoom, spanning the full 20-px height.
            drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point((xMark * zoomFactor), 0), new Point((xMark * zoomFactor), 20));


        }




    }


    /// <summary>
    /// Vertical counterpart of HorizontalRuler with the same spacing, thinning and minor-mark
    /// rules, but it draws only the marks near the visible part of the content.
    /// </summary>
    public class VerticallRuler : Control
    {
        protected override void OnRender(DrawingContext drawingContext)
        {
            var sv = TemplatedParent as ScrollViewer;
            var zoomFactor = RulerScrollViewer.GetZoomFactor(sv);
            var yMark = RulerScrollViewer.GetYMark(sv);
            double offset = RulerScrollViewer.GetRulerVerticalCentimeters(sv) * zoomFactor;

            byte c = 245;
            drawingContext.DrawRectangle(new SolidColorBrush(Color.FromRgb(c, c, c)), new Pen(), new Rect(0, 0, this.Width, this.Height));


            double step = RulerScrollViewer.GetRulerVerticalCentimeters(sv);
            if (zoomFactor < 0.2) step *= 10;
            if (zoomFactor >= 0.2 && zoomFactor < 0.4) step *= 8;
            if (zoomFactor >= 0.4 && zoomFactor < 0.6) step *= 6;
            if (zoomFactor >= 0.6 && zoomFactor < 0.8) step *= 4;
            if (zoomFactor >= 0.8 && zoomFactor < 1) step *= 2;
            // The visible band is taken from the viewer's scroll position, which is why
            // ScrollChanged invalidates this ruler on every scroll.
            double top = sv.VerticalOffset;
            double bottom = sv.VerticalOffset + sv.ViewportHeight;
            for (int i = 0; i < this.ActualHeight / offset; i++)
            {
                // Marks up to 30 px outside the band are still drawn and the rest are skipped,
                // although the loop still walks every index.
                if (i * offset > top - 30 && i * offset < bottom + 30)
                {
                    if (zoomFactor >= 1 || (zoomFactor < 1 && i * RulerScrollViewer.GetRulerVerticalCentimeters(sv) % step == 0))
                    {
                        FormattedText text = new FormattedText(i.ToString(),
                                              System.Globalization.CultureInfo.CurrentUICulture,
                                              FlowDirection.LeftToRight,
                                              new Typeface("Tahoma"), 8, Brushes.Black);
                        // The label text starts at the mark's y position and extends below it.
                        drawingContext.DrawText(text, new Point(2, i * offset));
                        drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(2, i * offset), new Point(20, i * offset));

                    }
                }
            }
            // Same minor sub-division as the horizontal ruler, with the same unchanged offset at
            // exactly 0.6, 0.8 or 1.
            if (zoomFactor > 0.6 && zoomFactor < 0.8) offset /= 8;
            if (zoomFactor > 0.8 && zoomFactor < 1) offset /= 4;
            if (zoomFactor > 1) offset /= 5;
            for (int i = 0; i < this.ActualHeight / offset; i++)
            {
                if (i * offset > top - 30 && i * offset < bottom + 30)
                {
                    if (zoomFactor >= 1 || (zoomFactor < 1 && i * RulerScrollViewer.GetRulerVerticalCentimeters(sv) % step == 0))
                    {

                        drawingContext.DrawLine(new Pen(Brushes.DarkGray, 1), new Point(16, i * offset), new Point(20, i * offset));
                    }
                }
            }
            // Marker line at YMark × zoom across the ruler's 20-px width.
            drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(0, yMark * zoomFactor), new Point(20, yMark * zoomFactor));


        }

    }
}
