/*
 * Describes one opacity mask entry by its file paths, and loads its mask and preview bitmaps
 * lazily on first access. Both loaders read the file directly or through filecrypt.DecryptFile
 * when IsEncrypted says so. They keep the result in the shared dictionaries
 * OpacityManager.MaskCache and ImageCache, keyed by path, so elements pointing at the same file
 * share one bitmap. The mask loads synchronously on the calling thread. The preview is decoded
 * later on the application dispatcher and announced through PropertyChanged, so a binding first
 * reads null and then the thumbnail.
 */
using MelraRen.BookEditor;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace GarvaNex
{
    public class OpacityElement : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string maskFilePath { get; set; }
        public string displayFilePath { get; set; }
        public string previewFilePath { get; set; }

        /// <summary>
        /// Per-instance references to the bitmaps; once set, they are returned directly and the
        /// shared caches are not consulted again.
        /// </summary>
        BitmapSource _loadedMask = null;
        BitmapSource _loadedImage = null;

        /// <summary>
        /// Sets _loadedMask at most once per instance: from MaskCache on a hit, otherwise by
        /// reading the file and adding the new bitmap to MaskCache.
        /// </summary>
        void CacheMask()
        {
            if (_loadedMask == null)
            {
                if (OpacityManager.MaskCache.ContainsKey(maskFilePath))
                    _loadedMask = OpacityManager.MaskCache[maskFilePath];
                else
                {
                    System.IO.Stream ms = null;

                    if (filecrypt.IsEncrypted(maskFilePath))
                        ms = filecrypt.DecryptFile(maskFilePath);
                    else
                        ms = new System.IO.FileStream(maskFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                    // Rewinds so the copy starts at the first byte wherever the stream was left.
                    ms.Seek(0, System.IO.SeekOrigin.Begin);

                    // For example, Name "Cuore" at 03:15:42 gives tempPath\031542Cuore.png; the
                    // mask is written there as a file and then loaded by Uri.
                    string temp = OpacityManager.tempPath + @"\" + DateTime.Now.ToString("hhmmss") + Name + ".png";
                    using (ms)
                    using (System.IO.FileStream fs = new System.IO.FileStream(temp, System.IO.FileMode.Create))
                        ms.CopyTo(fs);

                    var tmp = new BitmapImage();
                    tmp.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the bitmap keeps its pixels
                    // in memory instead of reading the temp file later.
                    tmp.CacheOption = BitmapCacheOption.OnLoad;
                    tmp.UriSource = new Uri(temp);
                    tmp.EndInit();
                    ms.Close();
                    ms.Dispose();

                    OpacityManager.MaskCache.Add(maskFilePath, tmp);
                    _loadedMask = tmp;
                }
            }
        }

        public System.Windows.Size maskSize
        {
            get
            {
                // An empty path yields a 0×0 size without loading anything.
                if (maskFilePath != "")
                {
                    CacheMask();

                    // Pixels divided by pixels-per-centimetre (DPI / 2.54) gives centimetres; for
                    // example, 1181 pixels at 300 DPI is 1181 / 118.11 ≈ 10 cm.
                    float dx = ((float)_loadedMask.PixelWidth / (float)((float)_loadedMask.DpiX / 2.54));
                    float dy = ((float)_loadedMask.PixelHeight / (float)((float)_loadedMask.DpiY / 2.54));

                    return new System.Windows.Size(dx, dy);
                }
                else return new System.Windows.Size(0, 0);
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
                    if (previewFilePath != "")
                    {
                        if (OpacityManager.ImageCache.ContainsKey(previewFilePath))
                            _loadedImage = OpacityManager.ImageCache[previewFilePath];
                        else
                        {
                            // On a cache miss, the load is queued at Background priority and this
                            // getter returns the still-null field. The lambda later sets
                            // _loadedImage and raises PropertyChanged so bindings read the
                            // property again.
                            App.Current.Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    // Checked again because several getter calls before the first
                                    // queued load runs each queue a lambda; this keeps the same
                                    // path from being added twice.
                                    if (!OpacityManager.ImageCache.ContainsKey(previewFilePath))
                                    {
                                        System.IO.Stream ms = null;

                                        if (filecrypt.IsEncrypted(previewFilePath))
                                            ms = filecrypt.DecryptFile(previewFilePath);
                                        else
                                            ms = new System.IO.FileStream(previewFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

                                        ms.Seek(0, System.IO.SeekOrigin.Begin);

                                        var tmp = new BitmapImage();
                                        tmp.BeginInit();
                                        tmp.CacheOption = BitmapCacheOption.OnLoad;
                                        // With OnLoad, the pixels are copied during EndInit, so
                                        // the stream can be closed right after.
                                        tmp.StreamSource = ms;
                                        // Only the height is set, so WPF scales the width
                                        // proportionally and the cache holds a 78-pixel-high
                                        // thumbnail rather than the full image.
                                        tmp.DecodePixelHeight = 78;
                                        tmp.EndInit();
                                        ms.Close();
                                        ms.Dispose();

                                        _loadedImage = tmp;
                                        OpacityManager.ImageCache.Add(previewFilePath, _loadedImage);
                                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Preview"));
                                    }
                                    else
                                    {
                                        _loadedImage = OpacityManager.ImageCache[previewFilePath];
                                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Preview"));
                                    }
                                }
                                ), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                    else
                        return null;
                }
                return _loadedImage;
            }
        }

        /// <summary>
        /// Raised only for Preview, from the dispatcher lambda after _loadedImage is assigned.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
