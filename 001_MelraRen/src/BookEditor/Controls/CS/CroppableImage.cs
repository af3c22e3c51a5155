/*
 * An Image that tracks the pixel size of its bitmap Source and a crop rectangle, and recomputes
 * derived crop bounds on every arrange pass. Source changes reach CroppableImage_SourceUpdated
 * both through the SourceUpdated event and through OnPropertyChanged. That handler records the
 * pixel size, or zeroes the crop rectangle when Source is cleared. Setting CropRect or a new size
 * invalidates arrange, so ArrangeOverride runs again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MelraRen.BookEditor.Controls.CS
{
    public class CroppableImage : System.Windows.Controls.Image
    {
        #region Properties

        private Rect _croprect = new Rect(0, 0, 0, 0);

        /// <summary>
        /// The setter only stores the rectangle and requests a new arrange; the value is not
        /// clamped to the image.
        /// </summary>
        public Rect CropRect
        {
          
            get { return _croprect; }

            set
            {
                _croprect = value;
                InvalidateArrange();
            }
        }

        /// <summary>
        /// Pixel dimensions of the current Source; they are zero until a Source is set.
        /// </summary>
        private Size _srcSize;

        private Rect _cropBounds = new Rect(0, 0, 0, 0);

        public Rect VisualCropBounds
        {
            get { return _cropBounds; }
        }

        #endregion

        #region Methods

        protected override void OnInitialized(EventArgs e)
        {
            SourceUpdated += new EventHandler<DataTransferEventArgs>(CroppableImage_SourceUpdated);
            base.OnInitialized(e);
        }

        // SourceUpdated is raised only for target-to-source transfers; a set or bound Source comes here
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == SourceProperty) CroppableImage_SourceUpdated(this, null);
        }

        private void CroppableImage_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            if (Source != null)
            {
                // Source must be a BitmapSource here for the pixel size to be read.
                _srcSize.Width = (Source as BitmapSource).PixelWidth;
                _srcSize.Height = (Source as BitmapSource).PixelHeight;
                InvalidateArrange();
            }
            else
            {
                // These fields are changed directly, so no new arrange is requested on this path.
                _croprect.X = 0;
                _croprect.Y = 0;
                _croprect.Width = 0;
                _croprect.Height = 0;
            }
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            double w1 = arrangeSize.Width;
            double h1 = arrangeSize.Height;
            // For a 400 x 300 image arranged at 200 x 100, the ratio is 1.333. That gives X = (200
            // - 266.7) / 2 = -33.3 and Width = 200 - 33.3 = 166.7. The base arrangement still runs
            // unchanged; VisualCropBounds only exposes these numbers.
            double ratio = _srcSize.Width / _srcSize.Height;
            _cropBounds.X = (w1 - w1 * ratio) / 2;
            _cropBounds.Y = (h1 - h1 * ratio) / 2;
            _cropBounds.Width = w1 + _cropBounds.X;
            _cropBounds.Height = h1 + _cropBounds.Y;
            return base.ArrangeOverride(arrangeSize);
        }

        #endregion
    }
}
