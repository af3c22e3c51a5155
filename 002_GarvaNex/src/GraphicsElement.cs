using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Controls;

namespace GarvaNex
{
    /// <summary>
    /// Implements an element of the graphics collection
    /// </summary>
    public class GraphicsElement : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        //Display name
        public string Name { get; set; }

        //Path to the mask file
        public string maskFilePath { get; set; }
      
        //Path to the mask preview image
        public string displayFilePath { get; set; }
       
        //Path to the marker preview image
        public string previewFilePath { get; set; }




        // Gets a BitmapSource of the template mask.
        // If it was never requested loads it from the disk, otherwise it does it from the cache
        private BitmapSource _loadedMask = null;
        /// <summary>
        /// Loads the mask at most once per element. MaskCache is keyed by file path, so elements
        /// with the same path share one bitmap.
        /// </summary>
        private void CacheMask()
        {
            if (_loadedMask == null)
            {
                //Check if element is already in the cache. If so reuse it
                if (GraphicsManager.MaskCache.ContainsKey(this.maskFilePath))
                {
                    this._loadedMask = GraphicsManager.MaskCache[this.maskFilePath];
                }
                else
                {
                    //Otherwise load the image

                    System.IO.Stream ms = null;

                    if (filecrypt.IsEncrypted(this.maskFilePath))
                        ms = filecrypt.DecryptFile(this.maskFilePath);
                    else
                    {
                        ms = new FileStream(this.maskFilePath, FileMode.Open, FileAccess.Read);
                    }

                    // Rewinds so CopyTo copies the whole content, whatever position the stream was
                    // returned at.
                    ms.Seek(0, SeekOrigin.Begin);
                    // The file name is the 12-hour time of day plus Name, so it can repeat.
                    // FileMode.Create overwrites any existing file at that path.
                    string pathM = GraphicsManager.tempPath + "\\" + DateTime.Now.ToString("hhmmss") + Name + ".png";
                    using (ms)
                    using (FileStream outStreamM = new FileStream(pathM, FileMode.Create))
                        ms.CopyTo(outStreamM);

                    BitmapImage Mask = new BitmapImage();
                    Mask.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the bitmap no longer needs
                    // the temporary file.
                    Mask.CacheOption = BitmapCacheOption.OnLoad;
                    Mask.UriSource = new Uri(pathM);
                    Mask.EndInit();
                    // A frozen bitmap can be read from any thread, which matters because the
                    // cached instance is shared.
                    if (Mask.CanFreeze) Mask.Freeze();

                    ms.Close();
                    ms.Dispose();

                    //Add it to the cache and store it locally
                    GraphicsManager.MaskCache.Add(this.maskFilePath, Mask);
                    this._loadedMask = Mask;
                }
            }
        }

        public Size maskSize
        {
            get
            {
                // The result is in centimetres: pixels divided by dots per centimetre. Example:
                // 300 px at 150 dpi gives 300 / (150 / 2.54) ≈ 5.08 cm. An empty path gives 0 x 0
                // without loading anything.
                if (this.maskFilePath != "")
                {

                    //Cache the mask
                    CacheMask();

                    //Calculate the size
                    float x = (float)this._loadedMask.PixelWidth / (float)((float)this._loadedMask.DpiX / 2.54);
                    float y = (float)this._loadedMask.PixelHeight / (float)((float)this._loadedMask.DpiY / 2.54);

                    return new Size(x, y);
                }
                else return new Size(0, 0);
            }
        }

        //Gets a BitmapSource of the template mask
        public BitmapSource Mask { get { CacheMask(); return _loadedMask; } }

       
      

        // Gets a BitmapSource of the template preview image.
        // If it was never requested loads it from the disk, otherwise it does it from the cache
        private BitmapSource _loadedImage = null;
        /// <summary>
        /// The first read of an uncached path returns null and queues the load at Background
        /// priority. Raising PropertyChanged("Preview") then makes bindings read the getter again
        /// and get the stored image. An empty path always returns null.
        /// </summary>
        public BitmapSource Preview
        {
            get
            {
                //If it's the first time, request it asyncronously
                if (_loadedImage == null)
                {
                    if (this.previewFilePath != "")
                    {
                        //See if the image is already in the Cache
                        if (GraphicsManager.ImageCache.ContainsKey(this.previewFilePath))
                        {
                            this._loadedImage = GraphicsManager.ImageCache[this.previewFilePath];
                        }
                        else
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {              
                                // The cache is checked again because every getter call made before
                                // this callback runs queues its own load. Only the first one adds
                                // the entry, since Dictionary.Add throws on a duplicate key.
                                if (!GraphicsManager.ImageCache.ContainsKey(this.previewFilePath))
                                {
                                    //Load the new image from disk


                                    System.IO.Stream ms = null;

                                    if (filecrypt.IsEncrypted(this.previewFilePath))
                                        ms = filecrypt.DecryptFile(this.previewFilePath);
                                    else
                                    {
                                        ms = new FileStream(this.previewFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                                    }

                                    ms.Seek(0, SeekOrigin.Begin);

                                    BitmapImage Preview = new BitmapImage();
                                    Preview.BeginInit();
                                    Preview.CacheOption = BitmapCacheOption.OnLoad;
                                    Preview.StreamSource = ms;
                                    // Only the height is set, so the decoder scales the width to
                                    // keep the aspect ratio.
                                    Preview.DecodePixelHeight = 78;
                                    Preview.EndInit();

                                    ms.Close();
                                    ms.Dispose();


                                    //Add it to the cache and store it locally
                                    this._loadedImage = Preview;
                                    GraphicsManager.ImageCache.Add(this.previewFilePath, this._loadedImage);

                                    //Display the new image when it's ready
                                    if (PropertyChanged != null)
                                        PropertyChanged(this, new PropertyChangedEventArgs("Preview"));
                                }
                                else
                                {
                                    this._loadedImage = GraphicsManager.ImageCache[this.previewFilePath];
                                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Preview"));
                                }

                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                    else return null;
                }
                return _loadedImage;
            }
        }


    }
}
