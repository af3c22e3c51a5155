/*
 * Loads, saves and rebuilds page canvases as XAML text. Static helpers load the text into an
 * XmlDocument, pick elements by local name with XPath, and read, rewrite or delete attributes and
 * elements, returning the text again; the loaders run XAML through them before XamlReader.Parse,
 * and the savers after XamlWriter.Save. LoadCanvas resolves stored image paths through a
 * key-to-replacement collection before parsing, and ReloadImages then decodes the files into Image
 * controls and applies the stored rotation and scale. LoadAsLayoutOrModel parses a layout, removes
 * the page's current photo elements, moves the parsed children in and hands the old photos to the
 * new frames in order. SaveLayout and LoadLayout keep each child as its own XAML string, with
 * image sources cleared, inside an XML-serialized list.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;

using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Windows.Markup;

using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Media.Animation;
using System.Linq;
#endregion

using System.Text;
using System.Collections.ObjectModel;




namespace MelraRen.BookEditor.Controls.CS
{
    public partial class PhotoPage : Canvas, IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        #region Constructors and destructor

        /// <summary>
        /// Clears isMagneting. It returns without any change when LicenseControl reports not
        /// activated after SetProduct has been called with this product name. Without a pageAdo the
        /// canvas schedules a new arrange pass for itself; otherwise the request is passed to
        /// pageAdo instead. Because pageAdo is tested once for null and once for non-null, exactly
        /// one of the two branches runs.
        /// </summary>
        public void DisableMagnetLines()
        {
            LicenseControl.SetProduct("bookeditor");
            if (!LicenseControl.isActivated()) return;

            isMagneting = false;

            if (pageAdo == null)
            {
                this.InvalidateArrange();
            }

            if (pageAdo != null)
            {
                pageAdo.DisableMagnetLines();
            }

        }

        /// <summary>
        /// Stores the guide position in magnet_X and magnet_Y and sets isMagneting, after the same
        /// activation check as DisableMagnetLines. The coordinates are passed unchanged to pageAdo
        /// when it exists; otherwise only this canvas is re-arranged.
        /// </summary>
        public void EnableMagnetLine(double m_X, double m_Y)
        {
            LicenseControl.SetProduct("bookeditor");
            if (!LicenseControl.isActivated()) return;

            magnet_X = m_X;
            magnet_Y = m_Y;
            isMagneting = true;

            if (pageAdo == null)
            {
                this.InvalidateArrange();
            }

            if (pageAdo != null)
            {
                pageAdo.EnableMagnetLine(m_X, m_Y);
            }
        }


        /// <summary>
        /// Replaces an attribute's value on every element with the given local name, but only where
        /// the current value equals value exactly. Other elements are left unchanged. Example: with
        /// value "a.jpg" and newvalue "C:\x\a.jpg", an element holding "a.jpg" is rewritten and one
        /// holding "b.jpg" is not. The attribute is looked up with an empty namespace URI.
        /// Malformed input makes LoadXml throw XmlException. The edited document is returned as a
        /// new string.
        /// </summary>
        private static string XamlSetAttribute(string xamlCopy, string localname, string attribute, string value, string newvalue)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the text loads.
            doc.XmlResolver = null;
            doc.LoadXml(xamlCopy);
            System.Xml.XPath.XPathNavigator n = doc.CreateNavigator();

            // Matching on local-name() ignores prefixes and namespaces, so names such as Grid or
            // Image.Source are found whatever XAML namespace they are declared in.
            XPathNodeIterator iterator = n.Select("//*[local-name() = '" + localname + "']");

            while (iterator.MoveNext())
            {
                XPathNavigator nav = iterator.Current;

                if (nav.MoveToAttribute(attribute, ""))
                {
                    if (nav.Value == value)
                    {
                        nav.SetValue(newvalue);
                    }
                }

            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Collects the attribute value from each matching element in document order, leaving the
        /// XAML unchanged. Elements that lack the attribute add nothing, so the list can be shorter
        /// than the number of matches. It keeps duplicates when several elements share a value.
        /// </summary>
        private static List<string> XamlGetAttributesValue(string xamlCopy, string localname, string attribute)
        {
            List<string> lst = new List<string>();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xamlCopy);
            System.Xml.XPath.XPathNavigator n = doc.CreateNavigator();

            XPathNodeIterator iterator = n.Select("//*[local-name() = '" + localname + "']");

            while (iterator.MoveNext())
            {
                XPathNavigator nav = iterator.Current;

                if (nav.MoveToAttribute(attribute, ""))
                {
                    lst.Add(nav.Value);
                }

            }
            return lst;
        }

        /// <summary>
        /// Deletes each matching element that carries the attribute, together with its whole
        /// subtree. An empty value matches any value; otherwise the value must be equal. Elements
        /// without the attribute are kept.
        /// </summary>
        private static string XamlDeleteTag(string xamlCopy, string localname, string attribute, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xamlCopy);
            System.Xml.XPath.XPathNavigator n = doc.CreateNavigator();

            XPathNodeIterator iterator = n.Select("//*[local-name() = '" + localname + "']");

            while (iterator.MoveNext())
            {
                XPathNavigator nav = iterator.Current;

                if (nav.MoveToAttribute(attribute, ""))
                {
                    bool ok = true;
                    // With an empty value the inner test is skipped and ok stays true, so every
                    // element that has the attribute is removed.
                    if (value != "")
                        if (nav.Value != value) ok = false;

                    if (ok)
                    {
                        // After MoveToAttribute the navigator sits on the attribute, so
                        // MoveToParent returns it to the owning element. Without that step
                        // DeleteSelf would remove only the attribute.
                        nav.MoveToParent();
                        nav.DeleteSelf();
                    }
                }

            }
            return doc.OuterXml;
        }
        /// <summary>
        /// Removes every element with the given local name, children included. For property-element
        /// tags such as Image.Source or Image.OpacityMask, this drops that property value from the
        /// XAML.
        /// </summary>
        private static string XamlDeleteTag(string xamlCopy, string localname)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xamlCopy);
            System.Xml.XPath.XPathNavigator n = doc.CreateNavigator();

            XPathNodeIterator iterator = n.Select("//*[local-name() = '" + localname + "']");

            // The matches are gathered into a list with ToList first, so no DeleteSelf call runs
            // until the selection has been fully enumerated.
            foreach (XPathNavigator nav in iterator.OfType<XPathNavigator>().ToList())
            {
                nav.DeleteSelf();
            }
            return doc.OuterXml;
        }


        /// <summary>
        /// Uses the same matching as the four-argument XamlDeleteTag, including an empty value as a
        /// wildcard. DeleteSelf runs on the attribute itself, so only the attribute goes and its
        /// element stays. SaveCanvas and SaveLayout use it to drop Image names.
        /// </summary>
        private static string XamlDeleteAttribute(string xamlCopy, string localname, string attribute, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xamlCopy);
            System.Xml.XPath.XPathNavigator n = doc.CreateNavigator();

            XPathNodeIterator iterator = n.Select("//*[local-name() = '" + localname + "']");

            while (iterator.MoveNext())
            {
                XPathNavigator nav = iterator.Current;

                if (nav.MoveToAttribute(attribute, ""))
                {
                    bool ok = true;
                    if (value != "")
                        if (nav.Value != value) ok = false;

                    if (ok)
                        nav.DeleteSelf();
                }

            }
            return doc.OuterXml;
        }


        /// <summary>
        /// Lists the image paths of direct children only, taken from GetImageUri. It skips children
        /// that have a null path or whose Name starts with "masklayer" in any letter case. A path
        /// used by several children appears once for each of them.
        /// </summary>
        public List<string> GetImageUsed()
        {
            List<String> lst = new List<string>();
            foreach (FrameworkElement child in this.Children)
            {
                if (GetImageUri(child) != null && !child.Name.ToLower().StartsWith("masklayer"))
                {
                    lst.Add(GetImageUri(child));
                }
            }

            return lst;
        }

        /// <summary>
        /// Load Canvas with xaml only - forget about the rest for photo protection server
        /// </summary>
        public static PhotoPage LoadCanvas(Stream ms, NameValueCollection nv, bool loadimages, string uniquePath = "")
        {
            // Returns null for an empty stream. Paths come from BitmapImage UriSource and from the
            // PhotoPage.ImageUri attribute on Grid and Image, in that order. A path that does not
            // exist as stored is resolved through nv, and the text is rewritten before it is
            // parsed.
            PhotoPage pp = null;

            string xamlCopy = "";
            // Reads from the stream's current position to its end as UTF-8.
            StreamReader sr = new StreamReader(ms, Encoding.UTF8);
            xamlCopy = sr.ReadToEnd();

            if (xamlCopy != "")
            {

                List<string> copy = XamlGetAttributesValue(xamlCopy, "BitmapImage", "UriSource");
                List<string> copy2 = XamlGetAttributesValue(xamlCopy, "Grid", "PhotoPage.ImageUri");
                List<string> copy3 = XamlGetAttributesValue(xamlCopy, "Image", "PhotoPage.ImageUri");

                copy.AddRange(copy2);
                copy.AddRange(copy3);

                foreach (string pathWithAttribute in copy)
                {
                    bool ok = false;


                    // A path that already exists on disk is left untouched.
                    if (File.Exists(pathWithAttribute)) { ok = true; }

                    if (!ok)
                    {
                        List<string> files = new List<string>();
                        // Builds candidates by replacing each key of nv with each of its values
                        // inside the stored path. Example: the path "%ROOT%\a.jpg" with key
                        // "%ROOT%" holding "C:\p" and "D:\p" gives "C:\p\a.jpg" and "D:\p\a.jpg".
                        // A key that does not occur leaves a candidate equal to the original path.
                        for (int keyCounter = 0; keyCounter < nv.Keys.Count; keyCounter++)
                        {
                            string[] vv = nv.GetValues(nv.Keys[keyCounter]);
                            foreach (var v in vv)
                            {
                                files.Add(pathWithAttribute.Replace(nv.Keys[keyCounter], v));
                            }
                        }

                        string path = "";
                        // The first candidate that is rooted and exists wins. Relative candidates
                        // are never tested, and path stays empty when none is found.
                        foreach (var v in files)
                        {
                            if (System.IO.Path.IsPathRooted(v))
                            {
                                if (File.Exists(v))
                                {
                                    path = v;
                                    break;
                                }
                            }
                        }


                        // When uniquePath names an existing folder, any candidate found is
                        // replaced by that folder plus the stored file name. Example:
                        // "D:\old\a.jpg" with uniquePath "E:\job" becomes "E:\job\a.jpg". In this
                        // branch only the Grid and Image ImageUri attributes are rewritten,
                        // without checking that the file exists. The default empty uniquePath
                        // fails Directory.Exists, so the else branch runs.
                        if (System.IO.Directory.Exists(uniquePath))
                        {
                            path = System.IO.Path.Combine(uniquePath, System.IO.Path.GetFileName(pathWithAttribute));
                            if (path != "") xamlCopy = XamlSetAttribute(xamlCopy, "Grid", "PhotoPage.ImageUri", pathWithAttribute, path);
                            if (path != "") xamlCopy = XamlSetAttribute(xamlCopy, "Image", "PhotoPage.ImageUri", pathWithAttribute, path);
                        }
                        else
                        {

                            // Without that folder, only BitmapImage UriSource is rewritten, either
                            // to the found candidate or to the built-in default image resource.
                            // Since XamlSetAttribute changes only values equal to the original
                            // path, each pass touches just that path's entries.
                            if (path != "") xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "UriSource", pathWithAttribute, path);
                            else
                            {
                                xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "UriSource", pathWithAttribute, "/MelraRen.BookEditor.Controls.CS;component/Images/default_h.png");
                            }

                        }

                    }
                }



                // Parsing runs after every rewrite, so the new PhotoPage and its BitmapImage
                // objects see the resolved paths. The cast throws if the root element is not a
                // PhotoPage.
                pp = (PhotoPage)XamlReader.Parse(xamlCopy);
                // With loadimages, the files named by ImageUri are decoded again at reduced
                // height.
                if (loadimages) ReloadImages(pp, true);
                Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                {

                }));
            }
            return pp;
        }

        /// <summary>
        /// Load Canvas with xaml only - forget about the rest for photo protection server
        /// </summary>
        public static PhotoPage LoadCanvas(string xamlCopy, NameValueCollection nv, bool loadimages)
        {
            // Works like the stream overload but takes the text directly and has no uniquePath
            // option. Only BitmapImage UriSource values are resolved; ImageUri attributes stay as
            // stored. An empty string returns null.
            PhotoPage pp = null;

            if (xamlCopy != "")
            {


                List<string> copy = XamlGetAttributesValue(xamlCopy, "BitmapImage", "UriSource");

                foreach (string pathWithAttribute in copy)
                {
                    bool ok = false;


                    // Paths are resolved in the same order as in the stream overload: the existing
                    // path is kept, otherwise the first rooted, existing candidate from nv is
                    // used, otherwise the default image resource.
                    if (File.Exists(pathWithAttribute)) { ok = true; }

                    if (!ok)
                    {
                        List<string> files = new List<string>();
                        for (int keyCounter = 0; keyCounter < nv.Keys.Count; keyCounter++)
                        {
                            string[] vv = nv.GetValues(nv.Keys[keyCounter]);
                            foreach (var v in vv)
                            {
                                files.Add(pathWithAttribute.Replace(nv.Keys[keyCounter], v));
                            }
                        }

                        string path = "";
                        foreach (var v in files)
                        {
                            if (System.IO.Path.IsPathRooted(v))
                            {
                                if (File.Exists(v))
                                {
                                    path = v;
                                    break;
                                }
                            }
                        }

                        if (path != "") xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "UriSource", pathWithAttribute, path);
                        else
                        {
                            xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "UriSource", pathWithAttribute, "/MelraRen.BookEditor.Controls.CS;component/Images/default_h.png");
                        }
                    }

                }

                pp = (PhotoPage)XamlReader.Parse(xamlCopy);
                if (loadimages) ReloadImages(pp, true);
            }
            return pp;
        }

        /// <summary>
        /// For each direct child that is exactly an Image, or a Grid holding a non-mask Image, it
        /// reads the file named by the ImageUri attached property into a frozen BitmapImage and
        /// reapplies the stored rotation and scale. A Grid uses its own ImageUri. A Grid whose file
        /// is missing gets the default resource image, while a bare Image whose file is missing
        /// keeps its current source. Because the type checks are exact, subclasses of Image or Grid
        /// are skipped.
        /// </summary>
        private static void ReloadImages(PhotoPage pp, bool lowquality)
        {
            foreach (FrameworkElement child in pp.Children)
            {
                // These values are reset for each child, so nothing carries over from the previous
                // element. Unset properties leave scale at 1 and rotation at 0.
                double ScaleX = 1, ScaleY = 1, RotateAngle = 0;

                if (child.GetType() == typeof(System.Windows.Controls.Image))
                {
                    System.Windows.Controls.Image img = (System.Windows.Controls.Image)child;
                    string Uri = (string)child.GetValue(ImageUriProperty);
                    if (File.Exists(Uri))
                    {
                        FileStream stream = new FileStream(Uri, FileMode.Open, FileAccess.Read, FileShare.Read);
                        BitmapImage b = new BitmapImage();
                        b.BeginInit();
                        // With lowquality, decoding is capped at the page's DecodePixelHeight, or
                        // at 800 when that is 0. The width follows the aspect ratio: a 4000 by
                        // 3000 photo decodes to about 1067 by 800.
                        if (lowquality) b.DecodePixelHeight = pp.DecodePixelHeight == 0 ? 800 : pp.DecodePixelHeight;
                        b.StreamSource = stream;
                        // OnLoad reads the whole image during EndInit, so the stream can be closed
                        // straight after without losing the pixels.
                        b.CacheOption = BitmapCacheOption.OnLoad;
                        b.EndInit();
                        // Freezing makes the bitmap read-only and usable across threads.
                        if (b.CanFreeze) b.Freeze();
                        img.Source = b;
                        stream.Close();
                        // The stored scale is applied only when GetDistorci returns true. Rotation
                        // is applied in either case.
                        bool Distort = PhotoPage.GetDistorci(img);
                        if (img.GetValue(PhotoPage.ImageRotateAngleProperty) != null)
                            RotateAngle = (double)img.GetValue(PhotoPage.ImageRotateAngleProperty);
                        if (img.GetValue(PhotoPage.ImageScaleXProperty) != null)
                            ScaleX = (double)img.GetValue(PhotoPage.ImageScaleXProperty);
                        if (img.GetValue(PhotoPage.ImageScaleYProperty) != null)
                            ScaleY = (double)img.GetValue(PhotoPage.ImageScaleYProperty);
                        // The casts below require the group to hold a RotateTransform at index 0
                        // and a ScaleTransform at index 1; any other layout throws
                        // InvalidCastException.
                        TransformGroup tf = PhotoPage.GetTransformedBitmap(img);
                        if (Distort)
                        {
                            if (ScaleX != 0 || ScaleY != 0)
                            {
                                ScaleTransform ST = (ScaleTransform)(tf.Children[1]);
                                ST.ScaleX = ScaleX;
                                ST.ScaleY = ScaleY;
                            }
                        }
                        if (RotateAngle != 0)
                        {
                            RotateTransform RT = (RotateTransform)(tf.Children[0]);
                            RT.Angle = RotateAngle;
                        }
                        // The condition holds whenever either scale is non-zero, including the
                        // default 1, so the source is wrapped unless both scales and the angle are
                        // 0. Example: ScaleX 1, ScaleY 1 and angle 90 give a rotated bitmap with
                        // its width and height swapped.
                        if (ScaleX != 0 || ScaleY != 0 || RotateAngle != 0)
                            img.Source = new TransformedBitmap((BitmapSource)img.Source, tf);
                    }

                    // Forces a layout pass at once, so the new source size is measured before the
                    // loop moves on.
                    img.UpdateLayout();


                }
                if (child.GetType() == typeof(Grid))
                {
                    Grid g = (Grid)child;
                    System.Windows.Controls.Image img = null;

                    string Uri = (string)g.GetValue(PhotoPage.ImageUriProperty);

                    // When a Grid holds several non-mask Images, the last one in child order is
                    // loaded. The prefix test here is case-sensitive.
                    foreach (FrameworkElement child2 in g.Children)
                    {
                        if (child2.GetType() == typeof(System.Windows.Controls.Image) && !(child2.Name.StartsWith("masklayer")))
                        {
                            img = (System.Windows.Controls.Image)child2;
                        }
                    }

                    if ((img) != null)
                    {
                        if (File.Exists(Uri))
                        {
                            FileStream stream = new FileStream(Uri, FileMode.Open, FileAccess.Read, FileShare.Read);
                            BitmapImage b = new BitmapImage();
                            b.BeginInit();
                            if (lowquality) b.DecodePixelHeight = pp.DecodePixelHeight == 0 ? 800 : pp.DecodePixelHeight;
                            b.StreamSource = stream;
                            b.CacheOption = BitmapCacheOption.OnLoad;
                            b.EndInit();
                            if (b.CanFreeze) b.Freeze();
                            stream.Close();
                            img.Source = b;
                            bool Distort = PhotoPage.GetDistorci(img);
                            if (img.GetValue(PhotoPage.ImageRotateAngleProperty) != null)
                                RotateAngle = (double)img.GetValue(PhotoPage.ImageRotateAngleProperty);
                            if (img.GetValue(PhotoPage.ImageScaleXProperty) != null)
                                ScaleX = (double)img.GetValue(PhotoPage.ImageScaleXProperty);
                            if (img.GetValue(PhotoPage.ImageScaleYProperty) != null)
                                ScaleY = (double)img.GetValue(PhotoPage.ImageScaleYProperty);
                            TransformGroup tf = PhotoPage.GetTransformedBitmap(img);
                            if (Distort)
                            {
                                if (ScaleX != 0 || ScaleY != 0)
                                {
                                    ScaleTransform ST = (ScaleTransform)(tf.Children[1]);
                                    ST.ScaleX = ScaleX;
                                    ST.ScaleY = ScaleY;
                                }
                            }
                            if (RotateAngle != 0)
                            {
                                RotateTransform RT = (RotateTransform)(tf.Children[0]);
                                RT.Angle = RotateAngle;
                            }
                            if (ScaleX != 0 || ScaleY != 0 || RotateAngle != 0)
                                img.Source = new TransformedBitmap((BitmapSource)img.Source, tf);
                        }
                        else
                        {
                            // A null or missing path puts the built-in default image in place,
                            // with no transform.
                            img.Source = SResources.default_h;
                        }

                        img.UpdateLayout();
                    }
                }
            }
        }



        /// <summary>
        /// Call this function when you wanna edit prepress file
        /// </summary>
        public void LoadAsLayoutOrModel(Stream ms, NameValueCollection nv, bool preview)
        {
            // Applies a saved layout to this page while keeping its photos. Nothing happens when
            // _canAddElements is false. OnAddLayout is raised before any change. The stream is
            // read to its end and then closed through the reader, so the caller cannot use it
            // again.
            if (!_canAddElements) return;
            OnAddLayout(this);
            PhotoPage pp = null;

            string xamlCopy = "";
            StreamReader sr = new StreamReader(ms, Encoding.UTF8);
            xamlCopy = sr.ReadToEnd();
            sr.Close();
            sr.Dispose();

            if (xamlCopy != "")
            {

                // remove all images sources - for preview

                xamlCopy = XamlDeleteTag(xamlCopy, "Image.Source");

                // Because the Image.Source tags were stripped first, the parsed layout builds no
                // bitmaps from stored data, and its Images are filled from this page below.
                pp = (PhotoPage)XamlReader.Parse(xamlCopy);

                // Captures the current sources of photo Images inside Grids, in child order,
                // before those Grids are removed. The masklayer test is case-sensitive and the
                // bglayer test is not. A source that is not a BitmapSource is stored as null.
                List<BitmapSource> lst = new List<BitmapSource>();
                foreach (FrameworkElement child in Children)
                {
                    if (child.GetType() == typeof(Grid))
                    {
                        foreach (FrameworkElement child2 in ((Grid)child).Children)
                        {
                            if (child2.GetType() == typeof(System.Windows.Controls.Image) && !child2.Name.StartsWith("masklayer") && !child2.Name.ToLower().StartsWith("bglayer"))
                            {
                                lst.Add(((System.Windows.Controls.Image)child2).Source as BitmapSource);
                            }
                        }
                    }
                }

                //  delete all images inside current page

                ObservableCollection<FrameworkElement> ToDelete = new ObservableCollection<FrameworkElement>();
                // Marks bare photo Images and Grids that contain one; mask layers, background
                // layers and other element types stay on the page. A Grid is added once for each
                // qualifying Image inside it, so it can appear more than once.
                foreach (FrameworkElement child in this.Children)
                {
                    if (child.GetType() == typeof(System.Windows.Controls.Image) && !child.Name.StartsWith("masklayer") && !child.Name.ToLower().StartsWith("bglayer"))
                    {
                        ToDelete.Add(child);
                    }
                    if (child.GetType() == typeof(System.Windows.Controls.Grid))
                    {
                        foreach (FrameworkElement child2 in ((Grid)child).Children)
                        {
                            if (child2.GetType() == typeof(System.Windows.Controls.Image) && !child2.Name.StartsWith("masklayer") && !child2.Name.ToLower().StartsWith("bglayer"))
                            {
                                ToDelete.Add(child);
                            }
                        }
                    }
                }
                while (ToDelete.Count > 0)
                {
                    // DestroyAdorners runs while the element is still a child of the page, before
                    // it is removed.
                    DestroyAdorners(ToDelete[0]);
                    this.Children.Remove(ToDelete[0]);
                    ToDelete.RemoveAt(0);
                }

                // selectedObjects is emptied after the removals, so no earlier selection survives
                // the layout change.
                selectedObjects.Clear();

                List<FrameworkElement> objects = new List<FrameworkElement>();
                // Each child is detached from pp before it is added here, because a WPF element
                // can have only one parent. Taking index 0 each time moves the children across in
                // their original order.
                while (pp.Children.Count > 0)
                {
                    FrameworkElement child = pp.Children[0] as FrameworkElement;
                    pp.Children.RemoveAt(0);

                    child.SetValue(PhotoPage.IsPartPhotoLayoutProperty, true);

                    child.Opacity = 1;


                    this.Children.Add(child);


                    if (child.GetType() == typeof(Grid))
                    {
                        ((child as Grid)).ClipToBounds = true;
                        System.Windows.Controls.Image img = null;
                        foreach (FrameworkElement child2 in ((Grid)child).Children)
                        {
                            if (child2.GetType() == typeof(System.Windows.Controls.Image) && !child2.Name.StartsWith("masklayer") && !child2.Name.ToLower().StartsWith("bglayer"))
                            {
                                img = (System.Windows.Controls.Image)child2;
                            }
                        }

                        if ((img) != null)
                        {
                            // Old photos are handed out in order: the first layout Grid with a
                            // photo Image gets the first saved source, and so on. A CroppedBitmap
                            // is unwrapped to its uncropped Source. Example: two old photos and
                            // three new frames leave the third frame with the default image, and
                            // any extra old photos are dropped.
                            if (lst.Count > 0)
                            {
                                if (lst[0] is CroppedBitmap)
                                {
                                    img.Source = (lst[0] as CroppedBitmap).Source;
                                }
                                else
                                {
                                    img.Source = lst[0];
                                }
                                lst.RemoveAt(0);

                            }
                            else
                            {
                                img.Source = SResources.default_h;
                            }
                            // ResetImagePos runs after the source is set, so it works on the new
                            // image.
                            ResetImagePos(img, child as Grid);
                        }
                    }
                }
                // Size is copied from the layout only when the page has none (NaN); an explicit
                // size is kept.
                if (double.IsNaN(this.Width)) this.Width = pp.Width;
                if (double.IsNaN(this.Height)) this.Height = pp.Height;

                // In preview mode, a gray border 25 units thick and the size of the page is added
                // as the last child, above everything else.
                if (preview) this.Children.Add(new Border() { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(25d), Width = this.Width, Height = this.Height });


                // Once its children are gone, pp is torn down and a blocking full garbage
                // collection runs, which also waits for pending finalizers.
                pp.destroyForRelease();

                pp = null;
                xamlCopy = "";
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }


        /// <summary>
        /// Call this function when you wanna edit prepress file
        /// </summary>
        public void LoadAsLayoutOrModel(string xaml, NameValueCollection nv, bool preview)
        {
            // Follows the same flow as the stream overload, but photos carry over as ImageUri
            // paths instead of bitmap objects and are then decoded from disk by ReloadImages.
            // Background layers from the layout are added without the layout flag, the opacity
            // reset or clipping.
            if (!_canAddElements) return;
            OnAddLayout(this);
            PhotoPage pp = null;

            string xamlCopy = "";
            xamlCopy = xaml;

            if (xamlCopy != "")
            {

                // remove all images sources - for preview

                xamlCopy = XamlDeleteTag(xamlCopy, "Image.Source");

                pp = (PhotoPage)XamlReader.Parse(xamlCopy);
                List<string> lstUri = new List<string>();
                // The value from GetImageUri is stored whatever it is, so every qualifying Grid
                // takes a slot in the order, even one without a photo.
                foreach (FrameworkElement child in Children)
                {
                    if (child.GetType() == typeof(Grid) && !child.Name.StartsWith("masklayer") && !child.Name.ToLower().StartsWith("bglayer"))
                    {
                        lstUri.Add(GetImageUri(child));
                    }
                }

                //  delete all images inside current page

                ObservableCollection<FrameworkElement> ToDelete = new ObservableCollection<FrameworkElement>();
                foreach (FrameworkElement child in this.Children)
                {
                    if (child.GetType() == typeof(System.Windows.Controls.Image) && !child.Name.StartsWith("masklayer") && !child.Name.ToLower().StartsWith("bglayer"))
                    {
                        ToDelete.Add(child);
                    }
                    // Unlike the stream overload, Grids named as mask or background layers are
                    // kept here.
                    if (child.GetType() == typeof(System.Windows.Controls.Grid) && !child.Name.StartsWith("masklayer") && !child.Name.ToLower().StartsWith("bglayer"))
                    {
                        foreach (FrameworkElement child2 in ((Grid)child).Children)
                        {
                            if (child2.GetType() == typeof(System.Windows.Controls.Image) && !child2.Name.StartsWith("masklayer") && !child2.Name.ToLower().StartsWith("bglayer"))
                            {
                                ToDelete.Add(child);
                            }
                        }
                    }
                }
                while (ToDelete.Count > 0)
                {
                    DestroyAdorners(ToDelete[0]);
                    this.Children.Remove(ToDelete[0]);
                    ToDelete.RemoveAt(0);
                }

                selectedObjects.Clear();

                List<FrameworkElement> objects = new List<FrameworkElement>();
                while (pp.Children.Count > 0)
                {
                    FrameworkElement child = pp.Children[0] as FrameworkElement;
                    pp.Children.RemoveAt(0);
                    // Children named as background layers are moved to the page unchanged.
                    if (!child.Name.ToLower().StartsWith("bglayer"))
                    {
                        child.SetValue(PhotoPage.IsPartPhotoLayoutProperty, true);

                        child.Opacity = 1;
                        if (child is Grid) (child as Grid).ClipToBounds = true;
                    }


                    this.Children.Add(child);


                    if (child.GetType() == typeof(Grid))
                    {
                        System.Windows.Controls.Image img = null;
                        foreach (FrameworkElement child2 in ((Grid)child).Children)
                        {
                            if (child2.GetType() == typeof(System.Windows.Controls.Image) && !child2.Name.StartsWith("masklayer") && !child2.Name.ToLower().StartsWith("bglayer"))
                            {
                                img = (System.Windows.Controls.Image)child2;
                            }
                        }

                        if ((img) != null)
                        {
                            // Each new photo frame gets the next saved path in order. When the
                            // paths run out, it gets the default image and a null ImageUri.
                            if (lstUri.Count > 0)
                            {
                                SetImageUri(child, lstUri[0]);
                                lstUri.RemoveAt(0);

                            }
                            else
                            {
                                img.Source = SResources.default_h;
                                SetImageUri(child, null);
                            }
                        }
                    }
                }
                // Every ImageUri on the whole page is loaded again at reduced height, including
                // elements that were not replaced.
                ReloadImages(this, true);
                // A second pass, run after all bitmaps are loaded, reapplies clipping to every
                // Grid and resets image positions, so ResetImagePos sees the decoded sources. For
                // a Grid without a photo Image, img stays null and is passed as it is.
                foreach (FrameworkElement child in Children)
                {
                    if (child.GetType() == typeof(Grid))
                    {
                        ((child as Grid)).ClipToBounds = true;
                        System.Windows.Controls.Image img = null;
                        foreach (FrameworkElement child2 in ((Grid)child).Children)
                        {
                            if (child2.GetType() == typeof(System.Windows.Controls.Image) && !child2.Name.StartsWith("masklayer") && !child2.Name.ToLower().StartsWith("bglayer"))
                            {
                                img = (System.Windows.Controls.Image)child2;
                            }
                        }
                        ResetImagePos(img, child as Grid);
                    }
                }
                if (double.IsNaN(this.Width)) this.Width = pp.Width;
                if (double.IsNaN(this.Height)) this.Height = pp.Height;

                if (preview) this.Children.Add(new Border() { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(25d), Width = this.Width, Height = this.Height });


                pp.destroyForRelease();

                pp = null;
                xamlCopy = "";
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }


        #region Serializing
        /// <summary>
        /// Serializes the whole page, then removes opacity masks and the page context menu and
        /// strips the Name from every Image that is not a mask or background layer. Those are the
        /// only names that the loaders test. Image sources stay in the text.
        /// </summary>
        public string SaveCanvas()
        {
            string xaml = XamlWriter.Save(this);
            xaml = XamlDeleteTag(xaml, "Image.OpacityMask");
            xaml = XamlDeleteTag(xaml, "PhotoPage.ContextMenu");
            var lst = XamlGetAttributesValue(xaml, "Image", "Name");
            foreach (string x in lst)
            {
                // Both prefix tests here ignore letter case.
                if (!x.ToLower().StartsWith("masklayer") && !x.ToLower().StartsWith("bglayer"))
                    xaml = XamlDeleteAttribute(xaml, "Image", "Name", x);
            }

            return xaml;
        }
        /// <summary>
        /// Reads the list of XAML strings that SaveLayout writes, replaces all children with the
        /// parsed elements and gives every Image directly inside a Grid the default image. The
        /// stream is closed and disposed here. An element that fails to parse is skipped silently.
        /// Any other failure returns false.
        /// </summary>
        public bool LoadLayout(ref System.IO.Stream ms)
        {
            bool ok = false;
            List<String> xamlList1 = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<string>));
                xamlList1 = (List<string>)ser.Deserialize(ms);
                ms.Close();
                ms.Dispose();

                // Children are cleared only after the list has been read, so a stream that cannot
                // be deserialized leaves the page as it was.
                this.Children.Clear();
                foreach (string xamlCopy in xamlList1)
                {
                    try
                    {
                        FrameworkElement child = (FrameworkElement)XamlReader.Parse(xamlCopy);
                        if (child is Grid)
                        {
                            foreach (FrameworkElement child1 in (child as Grid).Children)
                            {
                                if (child1 is System.Windows.Controls.Image)
                                {
                                    var img = child1 as System.Windows.Controls.Image;
                                    img.Source = SResources.default_h;
                                }
                            }
                        }

                        this.Children.Add(child);

                    }
                    catch { }
                }
                xamlList1.Clear();
                xamlList1 = null;
                ok = true;
            }
            catch { }

            return ok;
        }
        /// <summary>
        /// Writes each direct child as its own XAML string into a List&lt;string&gt; serialized
        /// with XmlSerializer, which is the format LoadLayout reads. Each child is saved, cleaned
        /// the same way as in SaveCanvas, parsed back into a copy, stripped of image sources and
        /// saved again. The stream is left open. Any exception throws away the list and returns
        /// false.
        /// </summary>
        public bool SaveLayout(ref System.IO.Stream ms)
        {
            bool ok = false;
            List<String> xamlList1 = new List<string>();
            try
            {
                foreach (FrameworkElement child in this.Children)
                {
                    xamlCopy = XamlWriter.Save(child);

                    xamlCopy = XamlDeleteTag(xamlCopy, "Image.OpacityMask");
                    xamlCopy = XamlDeleteTag(xamlCopy, "PhotoPage.ContextMenu");

                    var lst = XamlGetAttributesValue(xamlCopy, "Image", "Name");
                    foreach (string x in lst)
                    {
                        if (!x.ToLower().StartsWith("masklayer") && !x.ToLower().StartsWith("bglayer"))
                            xamlCopy = XamlDeleteAttribute(xamlCopy, "Image", "Name", x);
                    }

                    // Parsing the cleaned text gives a detached copy, so clearing sources below
                    // does not touch the images shown on the page.
                    FrameworkElement child1 = (FrameworkElement)XamlReader.Parse(xamlCopy);

                    if (child1 is Grid)
                    {
                        foreach (FrameworkElement child2 in (child1 as Grid).Children)
                        {
                            // Inside each Grid, an Image used as the Visual of a Rectangle's
                            // VisualBrush fill loses its Source, as does every direct Image, so
                            // the saved text carries no image source.
                            if (child2.GetType() == typeof(System.Windows.Shapes.Rectangle))
                            {
                                System.Windows.Shapes.Rectangle test = (System.Windows.Shapes.Rectangle)child2;
                                if (test.Fill != null)
                                {
                                    if (test.Fill.GetType() == typeof(VisualBrush))
                                    {
                                        VisualBrush vb = (VisualBrush)test.Fill;
                                        if (vb.Visual != null)
                                        {
                                            if (vb.Visual.GetType() == typeof(System.Windows.Controls.Image))
                                            {
                                                System.Windows.Controls.Image test1 = (System.Windows.Controls.Image)(vb.Visual);
                                                test1.Source = null;
                                            }

                                        }
                                    }

                                }
                            }
                            if (child2 is System.Windows.Controls.Image)
                            {
                                ((child2 as System.Windows.Controls.Image)).Source = null;
                            }
                        }
                    }

                    // The copy is serialized again after its sources are cleared, and that string
                    // is what goes into the list.
                    xamlCopy = XamlWriter.Save(child1);
                    xamlList1.Add(xamlCopy);


                    child1 = null;
                }

                XmlSerializer ser = new XmlSerializer(typeof(List<string>));
                ser.Serialize(ms, xamlList1);
                ser = null;
                xamlList1 = null;


                ok = true;
            }
            catch { xamlList1 = null; }
            // A blocking full collection runs whether saving succeeded or failed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return ok;
        }
        #endregion
        #endregion
    }
}
