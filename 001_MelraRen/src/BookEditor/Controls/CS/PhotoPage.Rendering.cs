/*
 * Renders a PhotoPage to encoded bitmaps and previews, manages which of its elements are selected,
 * and tears its children down. The render methods follow one path: a RenderPage or RenderPageLow
 * overload returns a Viewbox and fills a resolution point, a RenderTargetBitmap captures that
 * visual, an optional ICC conversion is applied, and the frame is encoded into a stream. After
 * encoding, the children of the copyCanvas field are walked so their images go through
 * destroyBitmap, the tree is detached, and a garbage collection is forced. The preview methods
 * reuse RenderPageLow and run ResetImagePos on images before capture, and CloneChildren and
 * RestoreChildren round-trip the children through XAML. RenderPage, RenderPageDirectPrinting and
 * selectObject return early when LicenseControl.isActivated() is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.ObjectModel;

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO;
using System.Windows.Markup;
using System.Xml;
using System.Management;
using System.Reflection;
using System.Collections.Specialized;
using System.Windows.Media.Effects;
namespace MelraRen.BookEditor.Controls.CS
{
    public partial class PhotoPage : System.Windows.Controls.Canvas, System.IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Returns a JPEG of the page at the given dpi and quality, or null when the activation
        /// check fails. outSz receives the pixel size of the encoded bitmap. With mirroring set,
        /// the image is flipped left to right before encoding.
        /// </summary>
        [STAThread()]
        public MemoryStream RenderPage(double dpi, int quality, double height, bool SrgbProfile, string destprofile, ref Size outSz, bool lowQuality, bool mirroring = false)
        {
            LicenseControl.SetProduct("bookeditor");
           
                // Returns null before anything is rendered, so callers must handle a null stream.
                if (!LicenseControl.isActivated()) { return null; }

                MemoryStream ms = new MemoryStream();
                Point resolution = new Point();
                BitmapSource rtb = null;
                ReadOnlyCollection<ColorContext> cc = null;
                ColorConvertedBitmap ccb = null;
                JpegBitmapEncoder jpeg = new JpegBitmapEncoder();
                // JpegBitmapEncoder accepts QualityLevel values from 1 to 100 and throws
                // ArgumentOutOfRangeException outside that range.
                jpeg.QualityLevel = quality;
                List<WeakReference> objectList = new List<WeakReference>();




                // This metadata is attached to the frame on both colour paths below.
                BitmapMetadata bm = new BitmapMetadata("jpg");
                // Any failure while filling the metadata is swallowed, and rendering goes on with
                // whatever fields were already set.
                try
                {



                    ReadOnlyCollection<string> author = new ReadOnlyCollection<string>(new List<string> { "MelraRen.BookEditor Rendering" });
                    ReadOnlyCollection<string> keywords = new ReadOnlyCollection<string>(new List<string> { LicenseControl.GetUsername() });

                    bm.Title = "";
                    bm.Copyright = "(C)MelraRen Artworks by Sample Vendor. Licensed to: " + LicenseControl.GetUsername();
                    bm.Author = author;
                    bm.Keywords = keywords;
                    bm.Rating = 100;
                    bm.Subject = "---";
                    bm.ApplicationName = "MelraRen.BookEditor";

                }
                catch { }

                // resolution is passed by ref and its X and Y then become the bitmap's pixel size.
                // The returned visual's child is cast to AdornerDecorator during cleanup.
                Viewbox vm = (Viewbox)RenderPage(dpi, height, SrgbProfile, ref resolution, ref cc, destprofile, lowQuality, mirroring);
                GC.Collect();

                // The casts truncate, so a resolution of 1240.7 by 1754.3 gives a 1240 by 1754
                // bitmap. RenderTargetBitmap only accepts Pbgra32.
                rtb = new RenderTargetBitmap((int)resolution.X, (int)resolution.Y, dpi, dpi, PixelFormats.Pbgra32);
                // Invoke blocks until Render has run on the thread that owns this page.
                this.Dispatcher.Invoke(new System.Action(() => {(rtb as RenderTargetBitmap).Render(vm);}), null);
                
                // Freezing makes the bitmap immutable before it is wrapped, converted and encoded.
                rtb.Freeze();
                if (mirroring)
                {
               
                    // A scale of -1 on X about the origin mirrors the image horizontally. Width
                    // and height stay the same, so outSz is unaffected. This TransformedBitmap is
                    // not frozen.
                    var flippedBitmap = new TransformedBitmap(rtb, new ScaleTransform(-1, 1, 0, 0));
                    rtb = flippedBitmap;
                    
                }
            



                ColorContext srccontext = null;
                ColorContext Bookeditorprofile = null;
                
                


                // With SrgbProfile, the pixels are converted from a source profile to the
                // destination profile and that profile is embedded. Otherwise the bundled sRGB
                // profile is only embedded, and the pixels stay as rendered.
                if (SrgbProfile)
                {
                    BitmapFrame frame = BitmapFrame.Create(rtb);

                    // Only an empty string selects the bundled sRGB file under the entry
                    // assembly's colorprofiles folder. Any other value is used as the Uri of the
                    // destination profile.
                    if (destprofile == "") Bookeditorprofile = new ColorContext(new Uri(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm"));
                    else Bookeditorprofile = new ColorContext(new Uri(destprofile));

                    // The source profile is the frame's first embedded colour context if there is
                    // one, otherwise the bundled sRGB file if it exists on disk. If neither is
                    // available, srccontext stays null.
                    if(frame.ColorContexts!=null)
                        if(frame.ColorContexts.Count>0)
                             srccontext = frame.ColorContexts[0]; 
                    
                    var srcprofile = System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm";
                     if(srccontext ==null) 
                             if(File.Exists(srcprofile))
                                  srccontext = new ColorContext(new Uri(srcprofile));
                    
                    cc = new ReadOnlyCollection<ColorContext>(new List<ColorContext>
                        {
                           Bookeditorprofile
                        });

                    // The conversion keeps the frame's own pixel format, unlike RenderPageLow,
                    // which asks for Pbgra32.
                    ccb = new ColorConvertedBitmap(frame, srccontext, Bookeditorprofile, frame.Format);
                    if (ccb.CanFreeze) ccb.Freeze();

                    // The embedded profile list holds only the destination profile, so the file is
                    // tagged with the colour space the pixels were converted into.
                    jpeg.Frames.Add(BitmapFrame.Create(ccb, null, bm, cc));
                   
                   
                }
                else
                {

                    // In this branch no conversion is done: the rendered pixels are written
                    // unchanged and tagged with the bundled sRGB profile.
                    cc = new ReadOnlyCollection<ColorContext>(new List<ColorContext>
                        {
                          new ColorContext(new Uri( System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm"))
                        });

                   jpeg.Frames.Add(BitmapFrame.Create(rtb, null, bm, cc));
                    
                 }


                 if (jpeg.Frames[0].CanFreeze) jpeg.Frames[0].Freeze();

                    // This is read after the optional flip, so outSz describes the image that is
                    // actually encoded.
                    outSz.Width = rtb.PixelWidth;
                    outSz.Height = rtb.PixelHeight;





                    // Save leaves ms positioned at the end of the JPEG data, so a reader must seek
                    // to 0 before reading.
                    jpeg.Save(ms);
                    ms.Flush();
                    // Clearing the frames drops the encoder's references to the bitmaps once the
                    // bytes are in ms.
                    jpeg.Frames.Clear();

                    ccb = null;
                    cc = null;
                    bm = null;
                    xamlCopy = null;
                    srccontext = null;
                    Bookeditorprofile = null;
                    

                    //detach all children to unbox the out of memory exception

                    foreach (FrameworkElement c in copyCanvas.Children)

                    {
                        // Every child is cast to FrameworkElement, so any other child type throws
                        // InvalidCastException. Inside each Grid, Images and any Image used as a
                        // Rectangle's VisualBrush visual go to destroyBitmap, and then the Grid is
                        // emptied. Images placed directly on copyCanvas are handled below. Other
                        // element kinds are left alone.
                        if (c is Grid)
                        {
                            foreach (FrameworkElement d in (c as Grid).Children)
                            {
                                if (d is Image)
                                {
                                    destroyBitmap(d as Image);
                                }

                                if (d is Rectangle)
                                {
                                    Rectangle r = (Rectangle)d;
                                    if (r.Fill != null)
                                    {
                                        // Both checks compare exact types, so only a plain
                                        // VisualBrush holding a visual whose type is exactly Image
                                        // is destroyed, not a subclass.
                                        if (r.Fill.GetType() == typeof(VisualBrush))
                                        {
                                            VisualBrush v = (VisualBrush)r.Fill;
                                            if (v.Visual != null)
                                            {
                                                if (v.Visual.GetType() == typeof(Image))
                                                {
                                                    Image p = (Image)v.Visual;
                                                    destroyBitmap(p);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            (c as Grid).Children.Clear();
                        }

                        if (c is Image)
                        {
                            destroyBitmap(c as Image);
                        }
                    }

                    // The canvas is emptied first, and then the AdornerDecorator and the Viewbox
                    // are detached in turn. If vm.Child is not an AdornerDecorator, the cast gives
                    // null and the next line throws NullReferenceException.
                    copyCanvas.Children.Clear();
                    (vm.Child as AdornerDecorator).Child = null;
                    vm.Child = null;
                    ado = null;
                    vm = null;



                    // copyCanvas is left null, so the next render call depends on it being
                    // assigned again before its cleanup loop dereferences it.
                    copyCanvas = null;
                    jpeg = null;
                    rtb = null;

                    foreach (WeakReference test in objectList)
                    {
                        if (test.IsAlive)
                        {
                            test.Target = null;
                        }
                    }


                    // A full collection after dropping the references reclaims the large pixel
                    // buffers. The returned stream stays alive through the caller's reference.
                    GC.Collect();
                    return ms;
        }
        /// <summary>
        /// Works like RenderPage but writes an uncompressed BMP (the encoder is a BmpBitmapEncoder
        /// despite its variable name) into the caller's stream. There is no metadata and no
        /// mirroring, and rendering happens on the calling thread. Returns false when the
        /// activation check fails, true otherwise.
        /// </summary>
        [STAThread()]
        public bool RenderPageDirectPrinting(double dpi, double height, bool SrgbProfile, string destprofile, ref Size outSz,ref Stream ms, bool lowQuality)
        {
            LicenseControl.SetProduct("bookeditor");
            if (!LicenseControl.isActivated()) { return false; }

            // Rewinds ms so the BMP is written from position 0. A stream that cannot seek throws
            // NotSupportedException here.
            ms.Seek(0, SeekOrigin.Begin);

            Point resolution = new Point();
            ReadOnlyCollection<ColorContext> cc = null;
            ColorConvertedBitmap ccb = null;
            BmpBitmapEncoder jpeg = new BmpBitmapEncoder();


            List<WeakReference> objectList = new List<WeakReference>();
            // mirroring is fixed to false, so printed output is never flipped.
            Viewbox vm = (Viewbox)RenderPage(dpi, height, SrgbProfile, ref resolution, ref cc, destprofile, lowQuality, false);

            RenderTargetBitmap rtb = null;
            rtb = new RenderTargetBitmap((int)resolution.X, (int)resolution.Y, dpi, dpi, PixelFormats.Pbgra32);
            // Unlike RenderPage, Render is called directly rather than through the Dispatcher, so
            // the caller must be on the thread that owns the visual.
            rtb.Render(vm);
            rtb.Freeze();



            ColorContext srccontext = null;
            ColorContext Bookeditorprofile = null;
            if (SrgbProfile)
            {
                BitmapFrame frame = BitmapFrame.Create(rtb);

                if (destprofile == "") Bookeditorprofile = new ColorContext(new Uri(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm"));
                else Bookeditorprofile = new ColorContext(new Uri(destprofile));

                if (frame.ColorContexts != null)
                    if (frame.ColorContexts.Count > 0)
                        srccontext = frame.ColorContexts[0];

                var srcprofile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm";
                if (srccontext == null)
                    if (File.Exists(srcprofile))
                        srccontext = new ColorContext(new Uri(srcprofile));

                cc = new ReadOnlyCollection<ColorContext>(new List<ColorContext>
                        {
                           Bookeditorprofile
                        });

                
                // The conversion keeps the frame's pixel format, as in RenderPage.
                ccb = new ColorConvertedBitmap(frame, srccontext, Bookeditorprofile,frame.Format);       
                 
                if (ccb.CanFreeze) ccb.Freeze();

                // No metadata is attached here. The destination profile is still embedded as the
                // frame's colour context.
                jpeg.Frames.Add(BitmapFrame.Create(ccb, null, null, cc));


            }
            else
            {

                cc = new ReadOnlyCollection<ColorContext>(new List<ColorContext>
                        {
                          new ColorContext(new Uri( System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm"))
                        });

               jpeg.Frames.Add(BitmapFrame.Create(rtb, null, null, cc));

            }

            if (jpeg.Frames[0].CanFreeze) jpeg.Frames[0].Freeze();
           
            // outSz holds the pixel size of the rendered bitmap.
            outSz.Width = rtb.PixelWidth;
            outSz.Height = rtb.PixelHeight;
           



            // After Save, ms is positioned at the end of the BMP data.
            jpeg.Save(ms);
            ms.Flush();
            jpeg.Frames.Clear();
       
           ccb = null;
            cc = null;
            xamlCopy = null;
            srccontext = null;
            Bookeditorprofile = null;
        
            //detach all children to unbox the out of memory exception

            foreach (FrameworkElement c in copyCanvas.Children)

            {
                // This is the same teardown walk as in RenderPage: Grid images, VisualBrush images
                // and top-level images go to destroyBitmap.
                if (c is Grid)
                {
                    foreach (FrameworkElement d in (c as Grid).Children)
                    {
                        if (d is Image)
                        {
                            destroyBitmap(d as Image);
                        }

                        if (d is Rectangle)
                        {
                            Rectangle r = (Rectangle)d;
                            if (r.Fill != null)
                            {
                                if (r.Fill.GetType() == typeof(VisualBrush))
                                {
                                    VisualBrush v = (VisualBrush)r.Fill;
                                    if (v.Visual != null)
                                    {
                                        if (v.Visual.GetType() == typeof(Image))
                                        {
                                            Image p = (Image)v.Visual;
                                            destroyBitmap(p);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    (c as Grid).Children.Clear();
                }

                if (c is Image)
                {
                    destroyBitmap(c as Image);
                }
            }

            copyCanvas.Children.Clear();
            (vm.Child as AdornerDecorator).Child = null;
            vm.Child = null;
            ado = null;
            vm = null;



            // As in RenderPage, copyCanvas must be assigned again before the next render reaches
            // its cleanup loop.
            copyCanvas = null;
            jpeg = null;

            if (!rtb.IsFrozen) rtb.Clear();

            rtb = null;

            foreach (WeakReference test in objectList)
            {
                if (test.IsAlive)
                {
                    test.Target = null;
                }
            }


            GC.Collect();

            // WaitForPendingFinalizers blocks until the finalizers queued by the collection have
            // run, which RenderPage does not wait for.
            GC.WaitForPendingFinalizers();
            // Getting here means the BMP was written. Failures along the way surface as exceptions
            // rather than as false.
            return true;
        }
    
        /// <summary>
        /// Replaces all children with elements parsed from XAML shaped like CloneChildren output.
        /// The root must be an array: anything else makes the as-cast null and the foreach throw
        /// NullReferenceException.
        /// </summary>
        public void RestoreChildren(string source)
        {

            // adding_collection stays true for the whole replacement and is reset only after the
            // loop completes.
            adding_collection = true;
            XmlReaderSettings xs = new XmlReaderSettings();
            xs.IgnoreWhitespace = true;
            xs.IgnoreComments = true;
            xs.ValidationType = ValidationType.Auto;

            XmlReader r = XmlReader.Create(new System.IO.StringReader(source),xs);
            // The whole document is parsed before Children.Clear, so a parse error leaves the
            // existing children untouched.
            object loadObject = XamlReader.Load(r);

            this.Children.Clear();

            foreach (var element in loadObject as Array)
            {
                // An item that is not a FrameworkElement becomes null, and UIElementCollection.Add
                // throws ArgumentNullException for null.
                this.Children.Add(element as FrameworkElement);
            }

            adding_collection = false;
        }

        /// <summary>
        /// Serializes the current children as a single XAML array, the format RestoreChildren reads
        /// back.
        /// </summary>
        public string CloneChildren()
        {
            StringBuilder xaml = new StringBuilder();
            // Fragment conformance and an omitted declaration produce the markup without a
            // document prolog. Repeated namespace declarations on nested elements are dropped.
            XmlWriter writer = XmlWriter.Create(xaml, new XmlWriterSettings()
            {
                Indent = true,
                ConformanceLevel = ConformanceLevel.Fragment,
                OmitXmlDeclaration = true,
                NamespaceHandling = NamespaceHandling.OmitDuplicates
            });

            XamlDesignerSerializationManager manager = new XamlDesignerSerializationManager(writer);
            // Expression mode writes expressions such as bindings as markup instead of their
            // current evaluated values.
            manager.XamlWriterMode = XamlWriterMode.Expression;
            // The children are copied into an array, so the root element is an array of
            // FrameworkElement. A child of any other type makes Cast throw InvalidCastException.
            XamlWriter.Save(this.Children.Cast<FrameworkElement>().ToArray(), manager);

            return xaml.ToString();
        }
        /// <summary>
        /// Produces a JPEG from the RenderPageLow visual overload. It has no activation check, no
        /// metadata and no mirroring, renders on the calling thread, and converts to Pbgra32 on the
        /// SrgbProfile path. outSz receives the rendered pixel size.
        /// </summary>
        public MemoryStream RenderPageLow(double dpi, int quality, double height, bool SrgbProfile, string destprofile, ref Size outSz)
        {
            MemoryStream ms = new MemoryStream();
            Point resolution = new Point();
            ReadOnlyCollection<ColorContext> cc = null;
            ColorConvertedBitmap ccb = null;
            JpegBitmapEncoder jpeg = new JpegBitmapEncoder();
            jpeg.QualityLevel = quality;


            // This overload fills resolution by ref, which then sizes the bitmap below.
            Viewbox vm = (Viewbox)RenderPageLow(dpi, height, SrgbProfile, ref resolution, ref cc, destprofile);

            RenderTargetBitmap rtb = null;
            rtb = new RenderTargetBitmap((int)resolution.X, (int)resolution.Y, dpi, dpi, PixelFormats.Pbgra32);
            rtb.Render(vm);
            rtb.Freeze();



            ColorContext srccontext = null;
            ColorContext Bookeditorprofile = null;
            if (SrgbProfile)
            {
                BitmapFrame frame = BitmapFrame.Create(rtb);

                if (destprofile == "") Bookeditorprofile = new ColorContext(new Uri(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm"));
                else Bookeditorprofile = new ColorContext(new Uri(destprofile));

                if (frame.ColorContexts != null)
                    if (frame.ColorContexts.Count > 0)
                        srccontext = frame.ColorContexts[0];

                var srcprofile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm";
                if (srccontext == null)
                    if (File.Exists(srcprofile))
                        srccontext = new ColorContext(new Uri(srcprofile));

                cc = new ReadOnlyCollection<ColorContext>(new List<ColorContext>
                        {
                           Bookeditorprofile
                        });

                // Pbgra32 is requested explicitly here, where the other render methods keep the
                // frame's own format.
                ccb = new ColorConvertedBitmap(frame, srccontext, Bookeditorprofile, PixelFormats.Pbgra32);
                if (ccb.CanFreeze) ccb.Freeze();

                jpeg.Frames.Add(BitmapFrame.Create(ccb, null, null, cc));


            }
            else
            {

                cc = new ReadOnlyCollection<ColorContext>(new List<ColorContext>
                        {
                          new ColorContext(new Uri( System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetEntryAssembly().Location) + "\\colorprofiles\\sRGB Color Space Profile.icm"))
                        });

                // Without conversion, the rendered pixels are only tagged with the bundled sRGB
                // profile.
                jpeg.Frames.Add(BitmapFrame.Create(rtb, null, null, cc));

            }

            if (jpeg.Frames[0].CanFreeze) jpeg.Frames[0].Freeze();
           
            outSz.Width = rtb.PixelWidth;
            outSz.Height = rtb.PixelHeight;
          



            // ms is left positioned at the end of the data, so the caller must seek to 0 before
            // reading.
            jpeg.Save(ms);
            ms.Flush();
            jpeg.Frames.Clear();
           
            ccb = null;
            cc = null;
            xamlCopy = null;
            srccontext = null;
            Bookeditorprofile = null;



            //detach all children to unbox the out of memory exception

            foreach (FrameworkElement c in copyCanvas.Children)

            {
                if (c is Grid)
                {
                    foreach (FrameworkElement d in (c as Grid).Children)
                    {
                        if (d is Image)
                        {
                            destroyBitmap(d as Image);
                        }

                        if (d is Rectangle)
                        {
                            Rectangle r = (Rectangle)d;
                            if (r.Fill != null)
                            {
                                if (r.Fill.GetType() == typeof(VisualBrush))
                                {
                                    VisualBrush v = (VisualBrush)r.Fill;
                                    if (v.Visual != null)
                                    {
                                        if (v.Visual.GetType() == typeof(Image))
                                        {
                                            Image p = (Image)v.Visual;
                                            destroyBitmap(p);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    (c as Grid).Children.Clear();
                }

                if (c is Image)
                {
                    destroyBitmap(c as Image);
                }
            }

            copyCanvas.Children.Clear();
            (vm.Child as AdornerDecorator).Child = null;
            vm.Child = null;
            ado = null;

            vm = null;



            // copyCanvas must be set again before the next render reaches its cleanup loop.
            copyCanvas = null;
            jpeg = null;

            if (!rtb.IsFrozen) rtb.Clear();

            rtb = null;


            GC.Collect();

            // This waits for finalizers so that the released bitmaps are finalized before the
            // stream is returned.
            GC.WaitForPendingFinalizers();







            return ms;
        }


       

      

        /// <summary>
        /// Raises SelectionChanged with an empty removed list and a copy of the whole current
        /// selection as the added list. A null obj with removeSelection false changes nothing and
        /// raises no event. An obj that is not a direct child leaves the selection unchanged but
        /// still raises the event.
        /// </summary>
        public void selectObject(FrameworkElement obj, bool removeSelection = true) //if not removing selection, the object is just added to the selection
        {

            LicenseControl.SetProduct("bookeditor");
            // Returns without touching the selection or raising any event.
            if (!LicenseControl.isActivated()) { return; }

            if (obj == null)
            {
                if (removeSelection)
                {
                    selectedObjects.Clear();
                    foreach (FrameworkElement ac in this.Children)
                    {
                        // Adorners are disabled on every child, not only on the previously
                        // selected ones.
                        DisableAdorners(ac, false);
                    }
                    if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs(SelectedEvent, new List<object>(), new List<object>(selectedObjects)));
                }
            }

            else
            {



                if (this.Children.Contains(obj)) //only elements of this page can be selected
                {
                    if (removeSelection)
                    {
                        selectedObjects.Clear();
                        foreach (FrameworkElement ac in this.Children)
                        {
                            DisableAdorners(ac, false);
                        }
                    }
                    // Adorners are enabled after the clear, so with removeSelection true obj is
                    // the only adorned child.
                    EnableAdorners(obj, false);


                    // Because it is added after the clear, with removeSelection true the selection
                    // holds exactly obj.
                    selectedObjects.Add(obj);
                    
                    FrameworkElement fe = null;
                    foreach (FrameworkElement f in this.Children)
                    {
                        // Only the first child whose Name starts with "masklayer" is passed to
                        // BringToFront. This comparison is case-sensitive, unlike the lowercased
                        // check in the preview methods.
                        if (f.Name.StartsWith("masklayer"))
                        {
                            fe = f;
                            break;
                        }
                    }

                    if (fe != null) fe.BringToFront();

                   if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs(SelectedEvent, new List<object>(), new List<object>(selectedObjects)));
                }
                else
                {
                    // The event reports the selection as it stood, since nothing was changed.
                    if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs(SelectedEvent, new List<object>(), new List<object>(selectedObjects)));
                }
            }


        }
        /// <summary>
        /// Setter for the LockMoveProperty attached property on any UIElement.
        /// </summary>
        public static void SetLockMove(UIElement element, Boolean value)
        {
            element.SetValue(LockMoveProperty, value);
        }

        public static Boolean GetLockMove(UIElement element)
        {
            // The cast unboxes the stored value and throws if the property holds null or a
            // non-Boolean.
            return (Boolean)element.GetValue(LockMoveProperty);
        }
        /// <summary>
        /// Tears this page down. Each direct child loses its context menu, and each Image child,
        /// each Image inside a Grid, and each Image shown through a Rectangle's VisualBrush is
        /// passed to destroyBitmap. Then all children are cleared, a collection is forced, and the
        /// method waits for finalizers. Unlike the render cleanup, inner Grid collections are not
        /// cleared, and the brush test uses "is" rather than an exact type match.
        /// </summary>
        public void destroyForRelease()
        {
            foreach (FrameworkElement c in this.Children)
            {
                c.ContextMenu = null;

                if (c is Grid)
                {
                    foreach (FrameworkElement d in (c as Grid).Children)
                    {
                        if (d is Image)
                        {
                            destroyBitmap(d as Image);
                        }

                        if (d is Rectangle)
                        {
                            if ((d as Rectangle).Fill != null)
                            {
                                if ((d as Rectangle).Fill is VisualBrush)
                                {
                                    Visual v = ((d as Rectangle).Fill as VisualBrush).Visual;

                                    if (v != null)
                                    {
                                        if (v is Image)
                                        {
                                            destroyBitmap(v as Image);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (c is Image)
                {
                    destroyBitmap(c as Image);
                }
            }
            this.Children.Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();

        }
        /// <summary>
        /// Builds a 72 dpi thumbnail of a layout file inside a separate PhotoPage, leaving this
        /// page's children untouched. errors is written only when an exception occurs, in which
        /// case null is returned.
        /// </summary>
        public ImageSource GetLayoutPreview(string f, ref string errors)

        {
            FileStream orig = null;
            try
            {
                // FileMode.Open throws for a missing file, and the catch below turns that into an
                // error message.
                orig = new FileStream(f, FileMode.Open, FileAccess.Read);

                // outCollection is passed in empty and discarded afterwards.
                NameValueCollection outCollection = new NameValueCollection();

                var NewLayout = new PhotoPage();



                NewLayout.LoadAsLayoutOrModel(orig, outCollection, true);

                Point resolution = new Point();
                // An empty profile list is passed by ref, and its contents afterwards are not
                // used.
                ReadOnlyCollection<ColorContext> test = new ReadOnlyCollection<ColorContext>(new List<ColorContext>());

                // Calls the visual overload at 72 dpi with a height argument of 3, no colour
                // conversion and an empty destination profile.
                Visual v = NewLayout.RenderPageLow(72.0, 3, false, ref resolution, ref test, "");
                // The visual must be a Viewbox holding an AdornerDecorator holding a PhotoPage.
                // Any other shape makes a cast null and throws, which the catch reports. Images
                // whose lowercased Name starts with "masklayer" are skipped, and every other Image
                // in a Grid goes through ResetImagePos before capture.
                foreach (FrameworkElement c in ((((v as Viewbox).Child as AdornerDecorator).Child) as PhotoPage).Children)
                {
                    if (c is Grid)
                    {
                        foreach (FrameworkElement d in (c as Grid).Children)
                        {
                            if (d is Image && !d.Name.ToLower().StartsWith("masklayer"))
                            {
                                Image y = d as Image;
                                ResetImagePos(y, c as Grid);
                            }
                        }
                    }
                }

                // The bitmap is sized from the resolution filled in by RenderPageLow, at the same
                // 72 dpi.
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)resolution.X, (int)resolution.Y, 72.0, 72.0, PixelFormats.Pbgra32);
                rtb.Render(v);

                // Bitmaps are destroyed only after Render, because the RenderTargetBitmap already
                // holds the pixels by then.
                foreach (FrameworkElement c in ((((v as Viewbox).Child as AdornerDecorator).Child) as PhotoPage).Children)
                {
                    if (c is Grid)
                    {
                        foreach (FrameworkElement d in (c as Grid).Children)
                        {
                            if (d is Image)
                            {
                                destroyBitmap(d as Image);
                            }
                            if (d is Rectangle)
                            {

                                if ((d as Rectangle).Fill != null)
                                {
                                    if ((d as Rectangle).Fill is VisualBrush)
                                    {
                                        Visual vc = ((d as Rectangle).Fill as VisualBrush).Visual;

                                        if (vc != null)
                                        {
                                            if (vc is Image)
                                            {
                                                destroyBitmap(vc as Image);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (c is Image)
                    {
                        destroyBitmap(c as Image);
                    }
                }

                ((v as Viewbox).Child as AdornerDecorator).Child = null;
                (v as Viewbox).Child = null;
                v = null;
                test = null;
                NewLayout.Children.Clear();
                NewLayout = null;
                outCollection = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The file stays open until rendering and cleanup finish. The returned bitmap is
                // not frozen.
                orig.Close();

                return rtb;
            }
            catch (Exception er)
            {
                errors = er.Message;
                // The null check covers a failure that happens before the FileStream was created.
                orig?.Close();
                return null;
            }
        }
        /// <summary>
        /// Renders this page at 96 dpi with a temporary gray frame. When rendering fails, null is
        /// returned and errors holds " rendering() : " followed by the message.
        /// </summary>
        public ImageSource GetPreview(ref string errors)
        {



            try
            {



                RenderTargetBitmap rtb = null;
                // A gray Border 20 units thick and sized to the page is appended as the last child
                // before the visual is built. It is removed afterwards by index.
                this.Children.Add(new System.Windows.Controls.Border()
                {
                    BorderBrush = System.Windows.Media.Brushes.Gray,
                    BorderThickness = new Thickness(20),
                    Width = this.Width,
                    Height = this.Height
                });

                try
                {
                    Point resolution = new Point();
                    ReadOnlyCollection<ColorContext> test = new ReadOnlyCollection<ColorContext>(new List<ColorContext>());

                    // Calls the visual overload at 96 dpi with a height argument of 4 and no
                    // colour conversion.
                    Visual v = RenderPageLow(96.0, 4.0, false, ref resolution, ref test, "");




                    // Same traversal as GetLayoutPreview: non-mask Images inside Grids go through
                    // ResetImagePos before capture.
                    foreach (FrameworkElement c in ((((v as Viewbox).Child as AdornerDecorator).Child) as PhotoPage).Children)
                    {
                        if (c is Grid)
                        {
                            foreach (FrameworkElement d in (c as Grid).Children)
                            {
                                if (d is Image && !d.Name.ToLower().StartsWith("masklayer"))
                                {
                                    Image y = d as Image;
                                    ResetImagePos(y, c as Grid);
                                }
                            }
                        }
                    }



                    // UpdateLayout forces this page to measure and arrange before the bitmap is
                    // taken.
                    this.UpdateLayout();
                    rtb = new RenderTargetBitmap((int)resolution.X, (int)resolution.Y, 96.0, 96.0, PixelFormats.Pbgra32);
                    rtb.Render(v);


                    ((v as Viewbox).Child as AdornerDecorator).Child = null;
                    (v as Viewbox).Child = null;


                    // Unlike GetLayoutPreview, no bitmaps are passed to destroyBitmap, so this
                    // page's images stay intact.
                    v = null;
                    test = null;




                }
                catch (Exception err) { errors = " rendering() : " + err.Message; }

                // Removing the last child, expected to be the Border, runs even after a rendering
                // failure, and its own exceptions are ignored.
                try
                {
                    this.Children.RemoveAt(this.Children.Count - 1);
                }
                catch (Exception) { }
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // rtb is still null here if rendering threw.
                return rtb;
            }
            catch (Exception err) { errors = err.Message; }


            // This is reached only when the outer block throws, for example while appending the
            // Border or during the forced collection.
            return null;
        }
       
    }
}
