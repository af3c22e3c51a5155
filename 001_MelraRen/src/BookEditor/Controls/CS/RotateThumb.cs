/*
 * Lets the user rotate a canvas item by dragging a thumb. On drag start it takes the item from
 * DataContext, centres its render origin, ensures a RotateTransform, and records the item's centre
 * and the starting mouse vector relative to the parent canvas. Each drag delta sets the angle to
 * the starting angle plus the rounded angle between the start vector and the current mouse vector,
 * then raises Rotating. Drag completion raises RotatingEnd. The drag handlers are attached only
 * when LicenseControl reports activation.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelraRen.BookEditor.Controls.CS
{
    public class RotateThumb : Thumb
    {
        public delegate void RotatingEndH();
        public delegate void RotatingH(double angle);

        private FrameworkElement _designerItem;
        private Point _transformOrigin;
        private Vector startVector;
        private Point centerPoint;
        /// <summary>
        /// The item's angle at drag start. Each delta recomputes the angle from this base instead
        /// of accumulating increments.
        /// </summary>
        private double _initangle = 0;

        public event RotatingH Rotating;
        public event RotatingEndH RotatingEnd;

        private bool rotating = false;
        private int rotating_angle = 0;

        Canvas _cnv;


        /// <summary>
        /// When set, this must be a PhotoPage, because DragStarted casts it to call
        /// RaiseBeforeChange.
        /// </summary>
        public Canvas Canvas { get { return _cnv; } set { _cnv = value; } }

        public RotateThumb()
        {
            LicenseControl.SetProduct("bookeditor");
            if (!LicenseControl.isActivated()) return;

            DragStarted += new DragStartedEventHandler(RotateThumb_DragStarted);

            DragDelta += new DragDeltaEventHandler(RotateThumb_DragDelta);

            DragCompleted += new DragCompletedEventHandler(RotateThumb_DragCompleted);
        }

        void RotateThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            rotating = false;
            if (RotatingEnd != null)
                RotatingEnd();
            this.InvalidateVisual();
        }

        void RotateThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_designerItem == null) return;
            Canvas canvas = (Canvas)_designerItem.Parent;
            if (canvas == null) return;

            rotating = true;

            Point currentPoint = Mouse.GetPosition(canvas);
            Vector deltaVector = Point.Subtract(currentPoint, centerPoint);

            // AngleBetween returns signed degrees. A start vector of (10, 0) and a current vector
            // of (0, 10) give 90, which is clockwise since y points down. A starting angle of 30
            // then becomes 120.
            double angle = Vector.AngleBetween(startVector, deltaVector);
            RotateTransform rotateTransform = (RotateTransform)_designerItem.RenderTransform;
            rotateTransform.Angle = _initangle + Math.Round(angle, 0);
            rotating_angle = (int)rotateTransform.Angle;
            _designerItem.InvalidateMeasure();

            if (Rotating != null)
                Rotating(rotateTransform.Angle);

            this.InvalidateVisual();
            
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }

        void RotateThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            _designerItem = DataContext as FrameworkElement;

            if (_designerItem == null)
                return;
            //Raise Event
            if (_cnv != null)
                (_cnv as PhotoPage).RaiseBeforeChange();

            _transformOrigin = _designerItem.RenderTransformOrigin;

            if (_designerItem.RenderTransform as RotateTransform != null)
               _initangle = ((RotateTransform)_designerItem.RenderTransform).Angle;
            else
            {  _designerItem.RenderTransform = new RotateTransform(0); _initangle = 0; }

            Canvas canvas = (Canvas)_designerItem.Parent;

            if (canvas == null)
                return;

            double relativeX = 0.5;
            double relativeY = 0.5;

            _designerItem.RenderTransformOrigin = new Point(relativeX, relativeY);
            // The item's centre is its Width and Height times the 0.5 origin, translated into the
            // parent canvas's coordinates. Mouse positions are measured in that same space.
            centerPoint = _designerItem.TranslatePoint(new Point(_designerItem.Width * _designerItem.RenderTransformOrigin.X, _designerItem.Height * _designerItem.RenderTransformOrigin.Y), canvas);
            Point startPoint = Mouse.GetPosition(canvas);
            startVector = Point.Subtract(startPoint, centerPoint);
        }
    }
}
