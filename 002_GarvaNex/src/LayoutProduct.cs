/*
 * Lazily loads a product's mask and preview images as WPF bitmaps and shares them between
 * instances through ProductManager.ImageCache, keyed by source path. Each source file is run
 * through filecrypt first and decrypted when it reports as encrypted. The mask is copied to a PNG
 * in ProductManager.tempPath before decoding. The preview is decoded at a height of 78 pixels,
 * from cldPreviewStream and then from previewFilePath, and the file result wins when both exist.
 * maskSize derives a physical size from the mask's pixel count and DPI.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;

namespace GarvaNex
{
    public class LayoutProduct : INotifyPropertyChanged
    {

        /// <summary>
        /// Name also names the mask's temporary PNG, so it has to be usable in a file name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Used as the ImageCache key for the mask; an empty string makes maskSize return 0 by 0
        /// without loading anything.
        /// </summary>
        public string maskFilePath { get; set; }

        public string displayFilePath { get; set; }
        public string previewFilePath { get; set; }

        /// <summary>
        /// Used only as the ImageCache key for the image decoded from cldPreviewStream.
        /// </summary>
        public string cldFile { get; set; }

        public Stream cldPreviewStream { get; set; }

        private void CacheMask()
        {

            // The per-instance field is checked first, so the shared cache and the disk are
            // consulted at most once per successful load.
            if (_loadedMask == null)
            {
                if (ProductManager.ImageCache.ContainsKey(maskFilePath))
                {
                    _loadedMask = ProductManager.ImageCache[maskFilePath];
                }
                else
                {

                    Stream Mstream = null;



                    if (filecrypt.IsEncrypted(maskFilePath))
                    {
                        Mstream = filecrypt.DecryptFile(maskFilePath);

                    }
                    else
                    {
                        Mstream = new FileStream(maskFilePath, FileMode.Open, FileAccess.Read);
                    }

                    // Rewinds the stream so that CopyTo starts at the beginning, whichever branch
                    // produced it.
                    Mstream.Seek(0, SeekOrigin.Begin);




                    // The decoded data is written to disk because the bitmap below is loaded from
                    // a file URI rather than from the stream.
                    string maskFile = ProductManager.tempPath + "\\" + Name + ".png";

                    using (Mstream)
                    using (FileStream fsM = new FileStream(maskFile, FileMode.Create))
                        Mstream.CopyTo(fsM);

                    BitmapImage image2 = new BitmapImage();
                    image2.BeginInit();
                    // OnLoad reads the whole image at EndInit, so the bitmap keeps its pixels
                    // after its source is released.
                    image2.CacheOption = BitmapCacheOption.OnLoad;
                    image2.UriSource = new Uri(maskFile); ;
                    image2.EndInit();
                    Mstream.Close();
                    Mstream.Dispose();

                    ProductManager.ImageCache.Add(maskFilePath, image2);
                    _loadedMask = image2;
                }
            }
        }

        public System.Windows.Size maskSize
        {
            get
            {

                if (maskFilePath != "")
                {
                    CacheMask();
                    float Xpixels = _loadedMask.PixelWidth;
                    float Ypixels = _loadedMask.PixelHeight;

                    // DPI divided by 2.54 is pixels per centimetre, so the result is in
                    // centimetres; for example, 300 px at 96 DPI gives 300 / 37.8 ≈ 7.94.
                    float Xinch = Xpixels / (float)(_loadedMask.DpiX / 2.54);
                    float Yinch = Ypixels / (float)(_loadedMask.DpiY / 2.54);

                    return new System.Windows.Size(Xinch, Yinch);
                }
                else
                {
                    return new System.Windows.Size(0, 0);
                }
            }
        }

        public BitmapSource Mask
        {
            get
            {


                CacheMask();

                return _loadedMask;
            }
        }

        public BitmapSource Preview
        {
            get
            {
                if (_loadedImage == null)
                {
                    if (cldPreviewStream != null)
                    {
                        // Another product built from the same cldFile reuses the cached image, and
                        // this stream is not read again.
                        if (ProductManager.ImageCache.ContainsKey(cldFile))
                        {
                            _loadedImage = ProductManager.ImageCache[cldFile];
                        }
                        else
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = cldPreviewStream;
                            image.DecodePixelHeight = 78;
                            image.EndInit();
                            // Rewinds the shared stream after decoding so that later readers start
                            // at its beginning.
                            cldPreviewStream.Seek(0, SeekOrigin.Begin);
                            _loadedImage = image;

                            ProductManager.ImageCache.Add(cldFile, _loadedImage);
                        }
                    }

                    // This block runs after the stream block, so a preview file replaces any image
                    // already taken from cldPreviewStream.
                    if (previewFilePath != null && previewFilePath != "")
                    {
                        if (ProductManager.ImageCache.ContainsKey(previewFilePath))
                        {
                            _loadedImage = ProductManager.ImageCache[previewFilePath];
                        }
                        else
                        {
                            Stream previewStream = null;
                            try
                            {
                                if (filecrypt.IsEncrypted(previewFilePath))
                                {
                                    previewStream = filecrypt.DecryptFile(previewFilePath);
                                }
                                else
                                {
                                    previewStream = new FileStream(previewFilePath, FileMode.Open, FileAccess.Read);
                                }

                                previewStream.Seek(0, SeekOrigin.Begin);

                                BitmapImage image = new BitmapImage();
                                image.BeginInit();
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.StreamSource = previewStream;
                                image.DecodePixelHeight = 78;
                                image.EndInit();
                                previewStream.Close();
                                previewStream.Dispose();
                                _loadedImage = image;
                                ProductManager.ImageCache.Add(previewFilePath, _loadedImage);
                            }
                            catch
                            {
                                // On failure nothing is cached and _loadedImage keeps its earlier
                                // value, possibly null, so a later get tries the file again.
                                previewStream?.Close();
                            }
                        }
                    }
                    else
                    {
                        // Without a preview file path, the result comes from the stream block, or
                        // is null if there was no stream.
                        return _loadedImage;
                    }
                }

                return _loadedImage;
            }
        }

        /// <summary>
        /// Null means the image has not been loaded yet; once set, it is returned on every later
        /// get.
        /// </summary>
        private BitmapSource _loadedMask = null;
        private BitmapSource _loadedImage = null;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
