/*
 * Turns a photo page into two kinds of output: a saved XAML copy, and off-screen visuals for
 * rendering. SaveCanvas serializes the page and prunes the context menu, layer mask, inline image
 * sources and grid rectangles from the XML. It then copies referenced photos into a folder,
 * rewrites their paths and writes UTF-8 XAML into the caller's stream. RenderPage and
 * RenderPageLow serialize the page the same way, edit the text, parse it into a new page held in
 * copyCanvas, reload or rescale its bitmaps, and wrap it in ado inside a Viewbox laid out at the
 * requested physical size. Each render call overwrites the shared xamlCopy, copyCanvas and ado
 * fields, so these always refer to the latest render; destroyBitmap releases an Image's bitmap and
 * stream.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Interop;

namespace MelraRen.BookEditor.Controls.CS
{
    public partial class PhotoPage : Canvas, IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Writes the cleaned page XAML into ms starting at position 0 and leaves ms rewound to 0.
        /// photoPath receives copies of the mask and photo files. Returns true whenever it
        /// finishes; errors from serialization or XML parsing propagate, while errors from
        /// directory creation and file copies are swallowed.
        /// </summary>
        public bool SaveCanvas(ref Stream ms, String photoPath)
        {
            // The loops below look only at the root element's direct children, going one level
            // deeper into Grids and the layer mask element.
            string xaml1 = XamlWriter.Save(this);

            try
            {
                // A failure here is ignored; the second pass then runs only if the folder exists,
                // so photos keep their original paths.
                Directory.CreateDirectory(photoPath);
            }
            catch { }

            XmlDocument xmldocument = new XmlDocument();

            xmldocument.LoadXml(xaml1);

            // Nodes to drop from the root are only recorded during the walk and removed
            // afterwards, because removing a node from the ChildNodes list being enumerated would
            // cut the enumeration short.
            XmlNode childNodeToBeRemoved = null; XmlNode parentNodeToBeRemoved = null;
            XmlNode tempChildNodeToBeRemoved = null; XmlNode tempParentNodeToBeRemoved = null;
            XmlNode pagelayermaskNode = null;
            XmlNode contextmenuNode = null;

            // Drops the page's own DecodePixelHeight attribute from the root element so the saved
            // XAML does not carry it.
            xmldocument.ChildNodes[0].Attributes.Remove(xmldocument.ChildNodes[0].Attributes["DecodePixelHeight"]);
            XmlNode maskNodeToBeRemoved = null;
            string Masklayerpath = "";
            foreach (XmlNode node in xmldocument.ChildNodes[0].ChildNodes)
            {
                // Layer mask: the file behind its BitmapImage UriSource is copied into photoPath
                // under the same file name, overwriting any file already there; the whole element
                // is removed after the loop.
                if (node.LocalName.ToLower() == "photopage.layermask")
                {
                    pagelayermaskNode = node;
                    contextmenuNode = xmldocument.ChildNodes[0];
                    foreach (XmlNode node1 in node.ChildNodes)
                    {
                        if (node1.LocalName.ToLower() == "bitmapimage")
                        {
                            XmlNode urisourceNode = null;
                            foreach (XmlAttribute pp in node1.Attributes)
                            {
                                if (pp.LocalName.ToLower() == "urisource")
                                {
                                    string p = pp.Value;
                                    Uri u = null;
                                    if (Uri.TryCreate(p, UriKind.RelativeOrAbsolute, out u))
                                    {

                                        if (File.Exists(u.LocalPath))
                                        {
                                            // Example: a mask at pics\m.png with photoPath book\p1
                                            // is copied to book\p1\m.png.
                                            String newImgpath = System.IO.Path.Combine(photoPath, System.IO.Path.GetFileName(u.LocalPath));
                                            try
                                            {
                                                File.Copy(u.LocalPath, newImgpath, true);
                                            }
                                            catch { }
                                            Masklayerpath = newImgpath;
                                        }
                                    }
                                }
                            }

                            // Inline Image.Source property elements are stripped so the saved XAML
                            // carries no embedded bitmap element.
                            foreach (XmlNode node2 in node1.ChildNodes)
                            {
                                if (node2.LocalName.ToLower() == "image.source")
                                    urisourceNode = node2;
                            }
                            if (urisourceNode != null)
                                node1.RemoveChild(urisourceNode);
                        }
                    }
                }
                if (node.LocalName.ToLower() == "photopage.contextmenu")
                {
                    tempChildNodeToBeRemoved = node;
                    tempParentNodeToBeRemoved = xmldocument.ChildNodes[0];
                }


                // Inside each top-level Grid, Image children lose their Image.Source element, and
                // one Rectangle (the last one found) is removed. childNodeToBeRemoved is reset
                // afterwards, so a later Grid without a Rectangle removes nothing.
                if (node.LocalName.ToLower() == "grid")
                {
                    foreach (XmlNode node1 in node.ChildNodes)
                    {
                        if (node1.LocalName.ToLower() == "image")
                        {
                            XmlNode urisourceNode = null;
                            foreach (XmlNode node2 in node1.ChildNodes)
                            {
                                if (node2.LocalName.ToLower() == "image.source")
                                    urisourceNode = node2;
                            }
                            if (urisourceNode != null)
                                node1.RemoveChild(urisourceNode);
                        }
                        if (node1.LocalName.ToLower() == "rectangle")
                        {
                            childNodeToBeRemoved = node1;
                            parentNodeToBeRemoved = node;
                        }
                    }
                    if (childNodeToBeRemoved != null)
                    {
                        parentNodeToBeRemoved.RemoveChild(childNodeToBeRemoved);
                        childNodeToBeRemoved = null;
                    }
                }
                // A top-level Image whose Name starts with masklayer, in any case, is remembered
                // and moved later; if several match, only the last is kept. Every top-level Image
                // loses its Image.Source element.
                if (node.LocalName.ToLower() == "image")
                {
                    if (node.Attributes["Name"] != null)
                    {
                        if (node.Attributes["Name"].Value.ToString().ToLower().StartsWith("masklayer"))
                        {
                            maskNodeToBeRemoved = node;
                        }
                    }

                    XmlNode urisourceNode = null;
                    foreach (XmlNode node1 in node.ChildNodes)
                    {
                        if (node1.LocalName.ToLower() == "image.source")
                            urisourceNode = node1;
                    }
                    if (urisourceNode != null)
                    {
                        node.RemoveChild(urisourceNode);
                    }
                }
            }
            // Deferred removals run here, once enumeration of the root's children is over.
            if (tempChildNodeToBeRemoved != null)
            {
                tempParentNodeToBeRemoved.RemoveChild(tempChildNodeToBeRemoved);
            }
            // contextmenuNode was set to the root together with pagelayermaskNode, so this removes
            // the layer mask element from the root.
            if (pagelayermaskNode != null)
            {
                contextmenuNode.RemoveChild(pagelayermaskNode);
            }

            // Removing and re-appending makes the mask image the root's last child, so it is drawn
            // after siblings with the same ZIndex; its Name attribute is then dropped.
            if (maskNodeToBeRemoved != null)
            {
                xmldocument.ChildNodes[0].RemoveChild(maskNodeToBeRemoved);
                xmldocument.ChildNodes[0].AppendChild(maskNodeToBeRemoved);
                maskNodeToBeRemoved.Attributes.Remove(maskNodeToBeRemoved.Attributes["Name"]);
            }
            // Second pass: each top-level Grid or Image with a PhotoPage.ImageUri attribute
            // pointing to an existing file gets that file copied into photoPath, and the attribute
            // is rewritten to the copy.
            if (Directory.Exists(photoPath))
            {
                // Copied file -> its source, so photos with one name from different folders get different copies
                var copiedFrom = new System.Collections.Generic.Dictionary<string, string>();
                foreach (XmlNode node in xmldocument.ChildNodes[0].ChildNodes)
                {

                    if (node.LocalName.ToLower() == "grid")
                    {
                        if (node.Attributes["PhotoPage.ImageUri"] != null)
                        {
                            string p = node.Attributes["PhotoPage.ImageUri"].Value;
                            Uri u = null;
                            if (Uri.TryCreate(p, UriKind.RelativeOrAbsolute, out u))
                            {

                                if (File.Exists(u.LocalPath))
                                {
                                    String newImgpath = System.IO.Path.Combine(photoPath, System.IO.Path.GetFileName(u.LocalPath));
                                    // Example: a\x.jpg goes to x.jpg; b\x.jpg finds x.jpg taken by
                                    // another source and goes to _x.jpg; c\x.jpg then goes to
                                    // __x.jpg. A repeat of a\x.jpg reuses x.jpg and copies it
                                    // again. Source paths are compared as exact, case-sensitive
                                    // strings.
                                    while (copiedFrom.ContainsKey(newImgpath) && copiedFrom[newImgpath] != u.LocalPath)
                                        newImgpath = System.IO.Path.Combine(photoPath, "_" + System.IO.Path.GetFileName(newImgpath));
                                    // The name is reserved before the copy is tried, so even a
                                    // failed copy keeps later photos from taking this name.
                                    copiedFrom[newImgpath] = u.LocalPath;
                                    try
                                    {
                                        File.Copy(u.LocalPath, newImgpath, true);
                                        // A failed copy leaves the attribute at the source file
                                        node.Attributes["PhotoPage.ImageUri"].Value = newImgpath;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    // Top-level Image elements get the same copy and rename as Grids and share
                    // copiedFrom, so a Grid and an Image with the same source share one copy.
                    if (node.LocalName.ToLower() == "image")
                    {
                        if (node.Attributes["PhotoPage.ImageUri"] != null)
                        {
                            string p = node.Attributes["PhotoPage.ImageUri"].Value;
                            Uri u = null;
                            if (Uri.TryCreate(p, UriKind.RelativeOrAbsolute, out u))
                            {

                                if (File.Exists(u.LocalPath))
                                {
                                    String newImgpath = System.IO.Path.Combine(photoPath, System.IO.Path.GetFileName(u.LocalPath));
                                    while (copiedFrom.ContainsKey(newImgpath) && copiedFrom[newImgpath] != u.LocalPath)
                                        newImgpath = System.IO.Path.Combine(photoPath, "_" + System.IO.Path.GetFileName(newImgpath));
                                    copiedFrom[newImgpath] = u.LocalPath;
                                    try
                                    {
                                        File.Copy(u.LocalPath, newImgpath, true);
                                        node.Attributes["PhotoPage.ImageUri"].Value = newImgpath;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            // The edited document is serialized again, root element included.
            xaml1 = xmldocument.InnerXml;
            xmldocument = null;

            Byte[] arrByte = Encoding.UTF8.GetBytes(xaml1);

            // Bytes go in from the start of ms, and ms is rewound so the caller reads the XAML
            // from its beginning; GetBytes returns only the encoded characters, with no byte-order
            // mark.
            ms.Seek(0, SeekOrigin.Begin);
            ms.Write(arrByte, 0, arrByte.Length);
            ms.Seek(0, SeekOrigin.Begin);

            arrByte = null;
            xaml1 = null;

            // The locals above were set to null first, so this forced collection across all
            // generations can reclaim the XAML strings and byte array now.
            GC.Collect();
            return true;
        }

        /// <summary>
        /// Builds a detached copy of the page for rendering. height is in centimetres and dpi in
        /// dots per inch; newSize receives the target size in pixels. lowQuality makes photos
        /// decode at a reduced height. Returns a Viewbox holding ado, which holds copyCanvas.
        /// </summary>
        public Visual RenderPage(double dpi, double height, bool SrgbProfile, ref Point newSize, ref ReadOnlyCollection<ColorContext> cc, String destprofile, bool lowQuality, bool mirroring = false)
        {
            // Each Xaml* helper call returns new text that replaces xamlCopy, so every edit builds
            // on the previous one.
            xamlCopy = XamlWriter.Save(this);
            // The DecodePixelHeight values are read before they are deleted, and are later indexed
            // by grid position.
            List<string> decodeimgHeight = XamlGetAttributesValue(xamlCopy, "BitmapImage", "DecodePixelHeight");
            // ado is replaced here, so each call wraps its copy in a fresh AdornerDecorator.
            xamlCopy = XamlDeleteAttribute(xamlCopy, "BitmapImage", "DecodePixelHeight", ""); xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "CacheOption", "OnLoad", "None"); ado = new AdornerDecorator();
            xamlCopy = XamlDeleteAttribute(xamlCopy, "TextBlock", "Tag", "{x:Null}");
            xamlCopy = XamlDeleteAttribute(xamlCopy, "Image", "BaseUri", "{x:Null}");
            xamlCopy = XamlDeleteAttribute(xamlCopy, "Image", "BaseUri", "{assembly:Null}");

            // Every Image Name value is collected, then deleted from the text one value at a time.
            List<string> nameList = XamlGetAttributesValue(xamlCopy, "Image", "Name");
            Random rnd = new Random();
            foreach (string attr in nameList)
            {
                xamlCopy = XamlDeleteAttribute(xamlCopy, "Image", "Name", attr);
            }

            // Same XML clean-up as SaveCanvas, without the layer-mask handling or file copying:
            // the context menu, inline Image.Source elements and one Rectangle per Grid are
            // removed.
            XmlDocument xmldocument = new XmlDocument();
            xmldocument.LoadXml(xamlCopy);

            XmlNode childNodeToBeRemoved = null; XmlNode parentNodeToBeRemoved = null;
            XmlNode tempChildNodeToBeRemoved = null; XmlNode tempParentNodeToBeRemoved = null;

            xmldocument.ChildNodes[0].Attributes.Remove(xmldocument.ChildNodes[0].Attributes["DecodePixelHeight"]);

            foreach (XmlNode node in xmldocument.ChildNodes[0].ChildNodes)
            {
                if (node.LocalName.ToLower() == "photopage.contextmenu")
                {
                    tempChildNodeToBeRemoved = node;
                    tempParentNodeToBeRemoved = xmldocument.ChildNodes[0];
                }

                if (node.LocalName.ToLower() == "grid")
                {
                    foreach (XmlNode node1 in node.ChildNodes)
                    {
                        if (node1.LocalName.ToLower() == "image")
                        {
                            XmlNode urisourceNode = null;
                            foreach (XmlNode node2 in node1.ChildNodes)
                            {
                                if (node2.LocalName.ToLower() == "image.source")
                                    urisourceNode = node2;
                            }
                            if (urisourceNode != null)
                                node1.RemoveChild(urisourceNode);
                        }
                        if (node1.LocalName.ToLower() == "rectangle")
                        {
                            childNodeToBeRemoved = node1;
                            parentNodeToBeRemoved = node;
                        }
                    }
                    if (childNodeToBeRemoved != null)
                    {
                        parentNodeToBeRemoved.RemoveChild(childNodeToBeRemoved);
                        childNodeToBeRemoved = null;
                    }
                }

                if (node.LocalName.ToLower() == "image")
                {
                    XmlNode urisourceNode = null;
                    foreach (XmlNode node1 in node.ChildNodes)
                    {
                        if (node1.LocalName.ToLower() == "image.source")
                            urisourceNode = node1;
                    }
                    if (urisourceNode != null)
                        node.RemoveChild(urisourceNode);
                }
            }
            if (tempChildNodeToBeRemoved != null)
            {
                tempParentNodeToBeRemoved.RemoveChild(tempChildNodeToBeRemoved);
            }

            xamlCopy = xmldocument.InnerXml;
            xmldocument = null;

            // Parsing yields a new, unparented page. The later cast to PhotoPage relies on the
            // root element being this type, which XamlWriter.Save(this) produces.
            copyCanvas = (Canvas)XamlReader.Parse(xamlCopy);
            // Background is forced to opaque white when it is null, not a SolidColorBrush, or
            // transparent. The null and type checks come first so the as-cast in the transparency
            // check cannot yield null.
            if (copyCanvas.Background == null) copyCanvas.Background = Brushes.White; if (!(copyCanvas.Background is SolidColorBrush))
                copyCanvas.Background = Brushes.White;
            if ((copyCanvas.Background as SolidColorBrush).Color == Colors.Transparent)
                copyCanvas.Background = Brushes.White;
            // Example: dpi 300, height 10 and canvas Height 1000 give renderScale 3. This uses
            // height before the centimetre conversion further down.
            copyCanvas.Margin = new Thickness(0); double renderScale = (dpi * height) / copyCanvas.Height;
            copyCanvas.LayoutTransform = new ScaleTransform(renderScale, renderScale); int imgcnt = 0;

            foreach (FrameworkElement obj in copyCanvas.Children)
            {
                double scaleX = 1; double scaleY = 1; double angle = 0;
                // Exact type match, so subclasses of Image are not handled here.
                if (obj.GetType() == typeof(Image))
                {
                    Image img = (Image)obj;

                    // The photo is reloaded from the file named in the ImageUri attached property,
                    // since the serialized source element was stripped.
                    String path = (string)obj.GetValue(ImageUriProperty);
                    if (File.Exists(path))
                    {
                        // CacheOption OnLoad makes EndInit read the whole stream, so the
                        // FileStream can be closed right after; Freeze makes the bitmap read-only.
                        FileStream imageStreamSource = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // In low quality the photo decodes to the canvas height, e.g. 1000 px for
                        // a canvas 1000 high, with width kept in proportion.
                        if (lowQuality)
                            bitmapImage.DecodePixelHeight = (int)copyCanvas.Height;
                        bitmapImage.StreamSource = imageStreamSource;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        if (bitmapImage.CanFreeze) bitmapImage.Freeze();
                        imageStreamSource.Close();
                        double asp = (double)bitmapImage.PixelWidth / (double)bitmapImage.PixelHeight;
                        // A landscape photo on a portrait page, or a portrait photo on a landscape
                        // page, is reloaded rotated by 270 degrees. Example: 4000x3000 (asp 1.33)
                        // on an 800x1000 page is rotated. A square photo (asp 1) never is.
                        if (asp > 1.0 && (this.Width / this.Height < 1.0) || (asp < 1.0 && this.Width / this.Height > 1.0))
                        {
                            imageStreamSource = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                            bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            if (lowQuality)
                                bitmapImage.DecodePixelHeight = (int)copyCanvas.Height;
                            bitmapImage.StreamSource = imageStreamSource; bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.Rotation = Rotation.Rotate270; bitmapImage.EndInit();
                            if (bitmapImage.CanFreeze) bitmapImage.Freeze();
                            imageStreamSource.Close();
                        }

                        img.Source = bitmapImage;

                        Boolean distorted = GetDistorci(img);

                        // Values from the attached properties replace the defaults of 1, 1 and 0
                        // when present.
                        if (img.GetValue(ImageRotateAngleProperty) != null) angle = (double)img.GetValue(ImageRotateAngleProperty);
                        if (img.GetValue(ImageScaleXProperty) != null) scaleX = (double)img.GetValue(ImageScaleXProperty);
                        if (img.GetValue(ImageScaleYProperty) != null) scaleY = (double)img.GetValue(ImageScaleYProperty);

                        // The casts below need this group to hold a RotateTransform at index 0 and
                        // a ScaleTransform at index 1; any other layout throws.
                        TransformGroup transI = GetTransformedBitmap(img);

                        // The stored scale is applied only to an image flagged distorted; rotation
                        // applies whenever angle is nonzero.
                        if (distorted)
                        {
                            if (scaleX != 0 || scaleY != 0)
                            {
                                ScaleTransform scale = (ScaleTransform)transI.Children[1];
                                scale.ScaleX = scaleX;
                                scale.ScaleY = scaleY;
                            }
                        }
                        if (angle != 0)
                        {
                            RotateTransform rotate = (RotateTransform)transI.Children[0];
                            rotate.Angle = angle;
                        }

                        // Since scaleX and scaleY start at 1, the bitmap is wrapped in a
                        // TransformedBitmap unless both stored scales are 0 and the angle is 0.
                        if (scaleX != 0 || scaleY != 0 || angle != 0)
                            img.Source = new TransformedBitmap((BitmapSource)img.Source, transI);
                    }

                    img.UpdateLayout();
                }
                if (obj.GetType() == typeof(Grid))
                {
                    // For a Grid, the photo path is the Grid's own ImageUri. The image used is the
                    // last Image child whose Name does not start with masklayer, checked
                    // case-sensitively here.
                    Grid gd = (Grid)obj; Image img = null; string path = (string)gd.GetValue(ImageUriProperty); double imgWidth = 1;
                    // Takes the decode height recorded at this grid's position among processed
                    // grids. imgWidth stays 1 when no entry exists and becomes 0 when the entry
                    // fails to parse.
                    if (decodeimgHeight.Count > 0 && decodeimgHeight.Count > imgcnt) double.TryParse(decodeimgHeight[imgcnt], out imgWidth);
                    foreach (FrameworkElement ele in gd.Children)
                    { if (ele.GetType() == typeof(Image) && !ele.Name.StartsWith("masklayer")) { img = (Image)ele; } }
                    if (img != null && path != "")
                    {
                        // new Uri needs an absolute URI or rooted path; a relative string throws
                        // UriFormatException here.
                        Uri temp = new Uri(path); if (File.Exists(temp.LocalPath))
                        {
                            FileStream fs = new FileStream(temp.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read); BitmapImage bmpimgI = new BitmapImage();
                            // Low-quality grid photos decode at a fixed 500 px height, not at the
                            // canvas height.
                            bmpimgI.BeginInit(); if (lowQuality) bmpimgI.DecodePixelHeight = 500; bmpimgI.StreamSource = fs; bmpimgI.CacheOption = BitmapCacheOption.OnLoad;
                            bmpimgI.EndInit(); if (bmpimgI.CanFreeze) bmpimgI.Freeze(); img.Source = bmpimgI; fs.Close();
                            Boolean distorted = GetDistorci(img);
                            if (img.GetValue(ImageRotateAngleProperty) != null) angle = (double)img.GetValue(ImageRotateAngleProperty);
                            if (img.GetValue(ImageScaleXProperty) != null) scaleX = (double)img.GetValue(ImageScaleXProperty);
                            if (img.GetValue(ImageScaleYProperty) != null) scaleY = (double)img.GetValue(ImageScaleYProperty);
                            TransformGroup transI = GetTransformedBitmap(img);
                            if (distorted)
                            {
                                if (scaleX != 0 || scaleY != 0)
                                {
                                    ScaleTransform scale = (ScaleTransform)transI.Children[1]; scale.ScaleX = scaleX; scale.ScaleY = scaleY;
                                }
                            }
                            if (angle != 0)
                            {
                                RotateTransform rotate = (RotateTransform)transI.Children[0]; rotate.Angle = angle;
                            }
                            if (scaleX != 0 || scaleY != 0 || angle != 0)
                                img.Source = new TransformedBitmap((BitmapSource)img.Source, transI);
                        }
                        // imgcnt advances only for grids where a photo image and a non-empty path
                        // were found, keeping it aligned with the decodeimgHeight entries.
                        img.UpdateLayout(); imgcnt++;
                    }
                }
            }

            ((PhotoPage)copyCanvas).isRendering = true;
            
            // Example: at 300 dpi the factor is 0.32, which scales the pixel-sized Viewbox back
            // down to 96-per-inch units.
            double tempdpiSetting = 96 / dpi;

            // The height converts from centimetres to pixels: 10 cm at 300 dpi gives 10*300/2.54 =
            // 1181.1. A page width/height ratio of 1.5 then gives newSize 1771.7 x 1181.1.
            ado.Child = copyCanvas; Viewbox vb = new Viewbox(); vb.Child = ado; height = (height * dpi) / 2.54;
            double asR = this.Width / this.Height; newSize.X = height * asR; newSize.Y = height;

            // The Viewbox is newly created and has no parent, so nothing else lays it out; Measure
            // and Arrange fit the canvas into newSize.
            vb.Measure(new Size(newSize.X, newSize.Y));
            vb.Arrange(new Rect(0, 0, newSize.X, newSize.Y)); 
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(tempdpiSetting, tempdpiSetting));
            vb.RenderTransform = tg; vb.UpdateLayout();
            vb.InvalidateVisual();
            return vb;
        }

        /// <summary>
        /// Builds a thumbnail-grade copy. Every decode height in the XAML is rewritten to 80 px,
        /// and crop rectangles are rescaled to match before parsing, so the bitmaps load small.
        /// Layout and final scaling match RenderPage.
        /// </summary>
        public Visual RenderPageLow(double dpi, double height, bool SrgbProfile, ref Point newSize, ref ReadOnlyCollection<ColorContext> cc, String destprofile)
        {
            int lowPixelHeight = 80;
            xamlCopy = XamlWriter.Save(this);
            List<string> decodeimgHeight = XamlGetAttributesValue(xamlCopy, "BitmapImage", "DecodePixelHeight");
            // Each recorded DecodePixelHeight value is replaced with 80. The list is read again
            // afterwards, so later indexing uses the rewritten values.
            foreach (string attr in decodeimgHeight)
            {
                xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "DecodePixelHeight", attr, lowPixelHeight.ToString());
            }
            decodeimgHeight = XamlGetAttributesValue(xamlCopy, "BitmapImage", "DecodePixelHeight");
            xamlCopy = XamlDeleteAttribute(xamlCopy, "TextBlock", "Tag", "{x:Null}");
            // These two calls target the page's DecodePixelHeight when it reads 800 or 500,
            // mapping both to 80; other values are left as they are.
            xamlCopy = XamlSetAttribute(xamlCopy, "PhotoPage", "DecodePixelHeight", "800", lowPixelHeight.ToString());

            xamlCopy = XamlSetAttribute(xamlCopy, "PhotoPage", "DecodePixelHeight", "500", lowPixelHeight.ToString());
            xamlCopy = XamlSetAttribute(xamlCopy, "BitmapImage", "CacheOption", "OnLoad", "None");
            // Each SourceRect is scaled by 80 / _decodepixelHeight and truncated. Example:
            // _decodepixelHeight 800 turns 100,200,400,300 into 10,20,40,30 at ratio 0.1.
            // int.Parse throws if a part is not an integer.
            List<string> croppedBoundList = XamlGetAttributesValue(xamlCopy, "CroppedBitmap", "SourceRect");
            foreach (string attr in croppedBoundList)
            {
                Int32Rect cbound = new Int32Rect();
                double ratio = (double)lowPixelHeight / (double)_decodepixelHeight;
                cbound.X = (int)(int.Parse(attr.Split(',')[0]) * ratio);
                cbound.Y = (int)(int.Parse(attr.Split(',')[1]) * ratio);
                cbound.Width = (int)(int.Parse(attr.Split(',')[2]) * ratio);
                cbound.Height = (int)(int.Parse(attr.Split(',')[3]) * ratio);
                string newCrop = "" + cbound.X + "," + cbound.Y + "," + cbound.Width + "," + cbound.Height;
                xamlCopy = XamlSetAttribute(xamlCopy, "CroppedBitmap", "SourceRect", attr, newCrop);
            }
            // A fresh AdornerDecorator for this render, as in RenderPage.
            ado = new AdornerDecorator();
            List<string> nameList = XamlGetAttributesValue(xamlCopy, "Image", "Name");
            Random rnd = new Random();
            foreach (string attr in nameList)
            {
                xamlCopy = XamlDeleteAttribute(xamlCopy, "Image", "Name", attr);
            }

            copyCanvas = (Canvas)XamlReader.Parse(xamlCopy);
            if (copyCanvas.Background == null) copyCanvas.Background = Brushes.White; if (!(copyCanvas.Background is SolidColorBrush)) copyCanvas.Background = Brushes.White;
            if ((copyCanvas.Background as SolidColorBrush).Color == Colors.Transparent) copyCanvas.Background = Brushes.White;
            // Unlike RenderPage, the copy gets no layout scale; the Viewbox alone sizes it.
            copyCanvas.Margin = new Thickness(0); copyCanvas.LayoutTransform = new ScaleTransform(1, 1); int imgcnt = 0;
            foreach (FrameworkElement obj in copyCanvas.Children)
            {
                if (obj.GetType() == typeof(Grid))
                {
                    Grid gd = (Grid)obj; Image img = null; Image img_Overlay = null; double imgWidth = 1;
                    // The condition means an entry exists at this grid's position. A failed parse
                    // leaves imgWidth at 0.
                    if (decodeimgHeight.Count > 0 && !(decodeimgHeight.Count < imgcnt + 1)) double.TryParse(decodeimgHeight[imgcnt], out imgWidth);
                    foreach (FrameworkElement ele in gd.Children)
                    {
                        // An exception while inspecting a child is swallowed, so the rest of that
                        // child's checks are skipped and the other children are still inspected.
                        try
                        {
                            if (ele.GetType() == typeof(Image) && !ele.Name.StartsWith("masklayer")) { img = (Image)ele; }
                            // An overlay is a Rectangle filled with a VisualBrush whose Visual is
                            // an Image; the last such Rectangle wins.
                            if (ele.GetType() == typeof(Rectangle)) { System.Windows.Shapes.Rectangle r = (System.Windows.Shapes.Rectangle)ele; if (r.Fill != null) { if (r.Fill.GetType() == typeof(VisualBrush)) { VisualBrush vBrush = (VisualBrush)r.Fill; if (vBrush.Visual != null) { if (vBrush.Visual.GetType() == typeof(Image)) { img_Overlay = (Image)vBrush.Visual; } } } } }
                        }
                        catch { }
                    }
                    // Only a cropped overlay is changed: its crop is rescaled with the same ratio
                    // rule as the photo image below, and a new CroppedBitmap over the same source
                    // replaces it.
                    if (img_Overlay != null) { if (img_Overlay.Source != null) { string p = ""; if (img_Overlay.Source.GetType() == typeof(CroppedBitmap)) { CroppedBitmap crpBmp = (CroppedBitmap)img_Overlay.Source; if (crpBmp.Source.GetType() == typeof(BitmapImage)) { p = ((BitmapImage)crpBmp.Source).UriSource.LocalPath; } else { p = crpBmp.Source.ToString(); } } else { if (img_Overlay.Source.GetType() == typeof(BitmapImage)) { p = ((BitmapImage)img_Overlay.Source).ToString(); } else { p = img_Overlay.Source.ToString(); } } if (img_Overlay.Source.GetType() == typeof(CroppedBitmap)) { CroppedBitmap crpBmp = (CroppedBitmap)img_Overlay.Source; if (imgWidth == 1) { imgWidth = crpBmp.Source.PixelHeight; } double ratio = (double)crpBmp.Source.PixelHeight / imgWidth; int x = (int)(crpBmp.SourceRect.X * ratio); int y = (int)(crpBmp.SourceRect.Y * ratio); int width = (int)(crpBmp.SourceRect.Width * ratio); int cropHeight = (int)(crpBmp.SourceRect.Height * ratio); img_Overlay.Source = null; img_Overlay.Source = new CroppedBitmap(crpBmp.Source, new Int32Rect(x, y, width, cropHeight)); img_Overlay.UpdateLayout(); crpBmp = null; } } }
                    if (img != null)
                    {
                        string path = "";
                        // path comes from the UriSource of the BitmapImage under a crop when there
                        // is one; otherwise it is the source's ToString, after first unwrapping a
                        // TransformedBitmap.
                        if (img.Source.GetType() == typeof(CroppedBitmap))
                        {
                            CroppedBitmap crpBmp = (CroppedBitmap)img.Source;
                            if (crpBmp.Source.GetType() == typeof(BitmapImage))
                            {
                                path = ((BitmapImage)crpBmp.Source).UriSource.LocalPath;
                            }
                            else
                            {
                                path = crpBmp.Source.ToString();
                            }

                        }
                        else
                        {
                            if (img.Source is TransformedBitmap)
                            {
                                path = ((TransformedBitmap)img.Source).Source.ToString();
                            }
                            else
                            {
                                if (img.Source.GetType() == typeof(BitmapImage))
                                {
                                    path = ((BitmapImage)img.Source).ToString();
                                }
                                else
                                {
                                    path = img.Source.ToString();
                                }
                            }
                        }
                        if (img.Source.GetType() == typeof(CroppedBitmap))
                        {
                            CroppedBitmap crpBmp = (CroppedBitmap)img.Source;
                            // With no decode height the crop is taken as already in source
                            // pixels, as for the overlay.
                            if (imgWidth == 1) { imgWidth = crpBmp.Source.PixelHeight; }
                            // Example: imgWidth 80 and a source 160 px high give ratio 2, so a
                            // crop of 10,20,40,30 becomes 20,40,80,60. A source decoded at 80 px
                            // gives ratio 1 and an unchanged crop.
                            double ratio = (double)crpBmp.Source.PixelHeight / imgWidth;
                            int x = (int)(crpBmp.SourceRect.X * ratio);
                            int y = (int)(crpBmp.SourceRect.Y * ratio);
                            int width = (int)(crpBmp.SourceRect.Width * ratio);
                            int cropHeight = (int)(crpBmp.SourceRect.Height * ratio);

                            img.Source = null;
                            img.Source = new CroppedBitmap(crpBmp.Source, new Int32Rect(x, y, width, cropHeight));
                            img.UpdateLayout();
                            crpBmp = null;
                        }
                        // Counts grids that had a photo image, so the next grid reads the next
                        // decodeimgHeight entry.
                        imgcnt++;
                    }
                }
            }
            ((PhotoPage)copyCanvas).isRendering = true;
            
            // height converts from centimetres to pixels exactly as in RenderPage.
            ado.Child = copyCanvas; Viewbox vb = new Viewbox(); vb.Child = ado; height = (height * dpi) / 2.54;
            double asR = this.Width / this.Height; newSize.X = height * asR; newSize.Y = height;

            vb.Measure(new Size(newSize.X, newSize.Y));
            vb.Arrange(new Rect(0, 0, newSize.X, newSize.Y));
            double tempdpiSetting = 96 / dpi;

            // A plain ScaleTransform with the same 96/dpi factor that RenderPage puts in a group.
            vb.RenderTransform = new ScaleTransform(tempdpiSetting, tempdpiSetting);
            vb.UpdateLayout();
            vb.InvalidateVisual();

            return vb;
        }

        /// <summary>
        /// Releases an Image's bitmap. It closes and disposes the stream behind a BitmapImage,
        /// whether direct or under a CroppedBitmap, and detaches a CroppedBitmap's source. It then
        /// clears im.Source and forces a collection. A null im returns at once. Assigning Source on
        /// a frozen CroppedBitmap throws, so an unfrozen crop is expected.
        /// </summary>
        void destroyBitmap(Image im)
        {
            if (im == null) return;
            if (im.Source is System.Windows.Media.Imaging.CroppedBitmap)
            {
                if ((im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source is System.Windows.Media.Imaging.BitmapImage)
                {
                    if ((((im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source as System.Windows.Media.Imaging.BitmapImage)).UriSource != null)
                    {
                    }
                    if ((((im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source as System.Windows.Media.Imaging.BitmapImage)).StreamSource != null)
                    {
                        (((im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source as System.Windows.Media.Imaging.BitmapImage)).StreamSource.Close();
                        (((im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source as System.Windows.Media.Imaging.BitmapImage)).StreamSource.Dispose();
                    }
                    (im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source = null;
                }
                else
                {
                    (im.Source as System.Windows.Media.Imaging.CroppedBitmap).Source = null;
                }
            }
            else
            {
                // A plain BitmapImage only has its stream closed. Any other source type goes
                // straight to the clear below.
                if (im.Source is System.Windows.Media.Imaging.BitmapImage)
                {
                    if ((im.Source as System.Windows.Media.Imaging.BitmapImage).StreamSource != null)
                    {
                        (im.Source as System.Windows.Media.Imaging.BitmapImage).StreamSource.Close();
                        (im.Source as System.Windows.Media.Imaging.BitmapImage).StreamSource.Dispose();
                    }
                    if ((im.Source as System.Windows.Media.Imaging.BitmapImage).UriSource != null)
                    {
                    }
                }
            }
            im.Source = null; im = null;
            // Forces a full collection so the bitmap just detached can be reclaimed now instead of
            // at a later collection.
            GC.Collect();
        }
    }
}
