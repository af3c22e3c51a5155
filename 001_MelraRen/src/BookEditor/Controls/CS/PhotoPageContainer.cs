/*
 * Scroll viewer that scales its content element to fit the visible area and then multiplies that
 * fit by a user zoom factor. Setting ZoomValue recomputes a LayoutTransform on the content,
 * recenters the scroll position and raises PropertyChanged so bindings update.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelraRen.BookEditor.Controls.CS
{
    public class PhotoPageContainer : ScrollViewer, INotifyPropertyChanged
    {
        /// <summary>
        /// Multiplier applied on top of the fit scale; 1 shows the content at its fitted size.
        /// </summary>
        double _zoomValue = 1;

        protected override void OnInitialized(EventArgs e)
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            this.Padding = new Thickness(5);
            base.OnInitialized(e);
        }

        public double ZoomValue
        {
            get
            {
                return _zoomValue;
            }
            set
            {
                _zoomValue = value;
                if (Content != null)
                {
                    try
                    {
                        // calculate zoom scaling based on viewport size
                        var newWidth = ActualWidth - ((FrameworkElement)Content).Margin.Left * 2;
                        var newHeight = ActualHeight - ((FrameworkElement)Content).Margin.Top * 2;

                        // Fit by height first, e.g. viewport 600 tall, top margin 10 and content
                        // height 1160 give (600 - 20) / 1160 = 0.5.
                        var zoomHeight = newHeight / ((FrameworkElement)Content).Height;

                        // If the height fit would make the content wider than the viewport, fit by
                        // width instead.
                        if (zoomHeight * ((FrameworkElement)Content).Width > ActualWidth)
                        {
                            zoomHeight = newWidth / ((FrameworkElement)Content).Width;
                        }

                        // Fitting never enlarges past natural size; only the user zoom can.
                        if (zoomHeight > 1) zoomHeight = 1;
                        // set item scale
                        ((FrameworkElement)Content).LayoutTransform = new ScaleTransform(zoomHeight * _zoomValue, zoomHeight * _zoomValue);

                        ScrollToVerticalOffset(ScrollableHeight / 2);
                        ScrollToHorizontalOffset(ScrollableWidth / 2);
                    }
                    catch
                    { }
                }
                // Raised even with no content or after the swallowed exception.
                change("ZoomValue");
            }
        }

        void change(string prop)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
