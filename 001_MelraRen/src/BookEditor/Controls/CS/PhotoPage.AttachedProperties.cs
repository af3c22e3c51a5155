/*
 * Defines attached dependency properties that PhotoPage stores on its child elements (lock flags,
 * image path, scale, rotation, style name, opacity-mask name), each with static Get/Set accessors,
 * and holds the page's private working state. Several setters and change callbacks reach the
 * ResizeAdorner of an element through GetResizeAdorner, to toggle its visibility, refresh its
 * opacity mask or sync a checked menu item. GetResizeAdorner's isParent flag chooses whether the
 * search starts at the element itself or at its Parent. The file also resolves a Grid's ImageUri
 * to an existing file and launches an external program on it. Dispose releases the children's
 * adorners and bitmaps before clearing them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Media.Effects;
using System.Xml;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace MelraRen.BookEditor.Controls.CS
{   
    public partial class PhotoPage : Canvas,IDisposable,INotifyPropertyChanged
    {
        /// <summary>
        /// Page-level adorner reference; Dispose sets it to null.
        /// </summary>
        PhotoPageAdorner pageAdo;

        #region attached properties


        // metodi per settare proprieta attacched
        public static void SetLockResizeStretch(UIElement element, bool value)
        {
            element.SetValue(LockResizeStretchProperty, value);
            // For a Grid, the adorner is looked up on the grid itself; for any other element it is
            // looked up on the parent. The cast and the ToggleVisibility call sit in a try with an
            // empty catch. When no adorner is found, the null result throws inside the try and
            // only the stored value remains.
            try
            {
                PhotoPage.GetResizeAdorner((FrameworkElement)element, element.GetType() == typeof(Grid)).ToggleVisibility(true);
            }
            catch { }
            
        }
        /// <summary>
        /// Unset on an element, this returns the registered default of false, as do the other bool
        /// getters here.
        /// </summary>
        public static bool GetLockResizeStretch(UIElement element)
        {
            return (bool)element.GetValue(LockResizeStretchProperty);
        }

        /// <summary>
        /// Only stores the flag and does not refresh any adorner, unlike SetLockResizeStretch.
        /// </summary>
        public static void SetLockResize(UIElement element, bool value)
        {
            element.SetValue(LockResizeProperty, value);

        }
        public static bool GetLockResize(UIElement element)
        {
            return (bool)element.GetValue(LockResizeProperty);
        }

        /// <summary>
        /// Registered with a null default, so the getter returns null for elements that never had a
        /// background set.
        /// </summary>
        public static void SetSolidBackground(UIElement element, SolidColorBrush value)
        {
            element.SetValue(SolidBackgroundProperty, value);
        }
        public static SolidColorBrush GetSolidBackground(UIElement element)
        {
            return (SolidColorBrush)element.GetValue(SolidBackgroundProperty);
        }

        public static void SetLockRotate(UIElement element, bool value)
        {
            element.SetValue(LockRotateProperty, value);
        }
        public static bool GetLockRotate(UIElement element)
        {
            return (bool)element.GetValue(LockRotateProperty);
        }

        public static void SetIsPartOfTemplate(UIElement element, bool value)
        {
            element.SetValue(IsPartOfTemplateProperty, value);
        }
        public static bool GetIsPartOfTemplate(UIElement element)
        {
            return (bool)element.GetValue(IsPartOfTemplateProperty);
        }



        public static void SetLockCrop(UIElement element, bool value)
        {
            element.SetValue(LockCropProperty, value);
        }
        public static bool GetLockCrop(UIElement element)
        {
            return (bool)element.GetValue(LockCropProperty);
        }

        public static void SetLockDropPhoto(UIElement element, bool value)
        {
            element.SetValue(LockDropPhotoProperty, value);
        }
        public static bool GetLockDropPhoto(UIElement element)
        {
            return (bool)element.GetValue(LockDropPhotoProperty);
        }

        public static void SetIsPartPhotoLayout(UIElement element, bool value)
        {
            element.SetValue(IsPartPhotoLayoutProperty, value);
        }
        public static bool GetIsPartPhotoLayout(UIElement element)
        {
            return (bool)element.GetValue(IsPartPhotoLayoutProperty);
        }

        public static void SetWaterEffect(UIElement element, bool value)
        {
            element.SetValue(WaterEffectProperty, value);
        }
        public static bool GetWaterEffect(UIElement element)
        {
            return (bool)element.GetValue(WaterEffectProperty);
        }

        /// <summary>
        /// Runs whenever WaterEffect changes on an element, including through SetWaterEffect,
        /// because it is wired in the property's metadata. It works on the adorner attached to the
        /// element itself (isParent true). When there is no adorner, nothing happens.
        /// </summary>
        private static void WaterEffect_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)obj;
            bool val = (bool)e.NewValue;

            if (GetResizeAdorner(element, true) != null)
            {
              
                ResizeAdorner ra = GetResizeAdorner(element, true);
                // Re-arranges the adorner so it lays out again for the new value.
                ra.InvalidateArrange();

                ContextMenu cm = ra.ContextMenu;
                foreach (FrameworkElement x in cm.Items)
                {
                    // The exact-type comparison skips MenuItem subclasses. Only the item named
                    // "effettoSpecchio" gets its IsChecked set to the new value, which keeps the
                    // menu in step with the property.
                    if (x.GetType() == typeof(MenuItem))
                    {
                        if (x.Name == "effettoSpecchio")
                        {
                            ((MenuItem)x).IsChecked=val;
                        }
                    }
                }



            }


        }
        

        public static void SetImageUri(UIElement element, string value)
        {
            element.SetValue(ImageUriProperty, value);
        }
        /// <summary>
        /// Returns "" when unset, because the registered default is an empty string.
        /// </summary>
        public static string GetImageUri(UIElement element)
        {
            return (string)element.GetValue(ImageUriProperty);
        }

        public static void SetStyleName(UIElement element, string value)
        {
            element.SetValue(StyleNameProperty, value);
        }
        /// <summary>
        /// Unset elements report the registered default "Nuovo stile".
        /// </summary>
        public static string GetStyleName(UIElement element)
        {
            return (string)element.GetValue(StyleNameProperty);
        }

        public static void SetIsCoverBackground(UIElement element, bool value)
        {
            
            element.SetValue(IsCoverBackgroundProperty, value);
        }
        public static bool GetIsCoverBackground(UIElement element)
        {
            return (bool)element.GetValue(IsCoverBackgroundProperty);
        }

        public static void SetImageRotateAngle(UIElement element, double value)
        {
            element.SetValue(ImageRotateAngleProperty, value);
        }
        public static double GetImageRotateAngle(UIElement element)
        {
            return (double)element.GetValue(ImageRotateAngleProperty);
        }

        /// <summary>
        /// Writes the inverse of value to the parent's LockResizeStretch directly through SetValue.
        /// This bypasses SetLockResizeStretch and its adorner toggle: true unlocks stretch on the
        /// parent and false locks it. The parent is assumed to be a Grid holding this Image.
        /// </summary>
        public static void SetDistorci(UIElement element, bool value)
        {
            (element as FrameworkElement).Parent.SetValue(
                PhotoPage.LockResizeStretchProperty, (!value));

            element.SetValue(DistorciProperty, value);
            // With isParent false, the adorner is searched on the parent Grid. The
            // null-conditional skips the toggle when none is found.
            GetResizeAdorner((FrameworkElement)element,false)?.ToggleVisibility(true);
            // When distortion is turned off, the parent Grid is reshaped to the image's aspect
            // ratio, keeping its current height.
            if (!value)
            {


                Grid d = (element as FrameworkElement).Parent as Grid;
                Image i = (element as Image);
                // Example: a 1200x800 source in a grid of height 300 gives a width of 1200/800*300
                // = 450.
                d.Width = i.Source.Width / i.Source.Height * d.Height;

                // If that width exceeds the grid's container, the width is clamped to the
                // container and the height is recomputed from the ratio. With a container 400
                // wide, the result is 400 by 800/1200*400 ≈ 266.67.
                if (d.Width > (d.Parent as FrameworkElement).Width)
                {
                    d.Width = (d.Parent as FrameworkElement).Width;
                    d.Height = (i.Source.Height / i.Source.Width) * d.Width;
                }
                  
                
            }

        }
        public static bool GetDistorci(UIElement element)
        {
            return (bool)element.GetValue(DistorciProperty);
        }

        public static void SetImageScaleX(UIElement element, double value)
        {
            element.SetValue(ImageScaleXProperty, value);
        }
        /// <summary>
        /// Unset scale factors read as 0.0, the registered default, not 1.0.
        /// </summary>
        public static double GetImageScaleX(UIElement element)
        {
            return (double)element.GetValue(ImageScaleXProperty);
        }

        public static void SetIsCustomUserModel(UIElement element, bool value)
        {
            element.SetValue(IsCustomUserModelProperty, value);
        }
        public static bool GetIsCustomUserModel(UIElement element)
        {
            return (bool)element.GetValue(IsCustomUserModelProperty);
        }



        public static void SetImageScaleY(UIElement element, double value)
        {
            element.SetValue(ImageScaleYProperty, value);
        }
        public static double GetImageScaleY(UIElement element)
        {
            return (double)element.GetValue(ImageScaleYProperty);
        }



        /// <summary>
        /// Fires when UIOpacityMask changes and refreshes the mask on the adorner found via the
        /// element's parent. SetUIOpacityMask then also looks on the element itself, so one set can
        /// update adorners at both levels.
        /// </summary>
        private static void UIOpacity_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

            FrameworkElement element = (FrameworkElement)obj;
            string val = (string)e.NewValue;
            
           
                if (PhotoPage.GetResizeAdorner(element, false)!=null)
                {
                    PhotoPage.GetResizeAdorner(element, false).UpdateOpacityMask();
                }
            

        }

        //cerca l'adorner relativo all'elemento
        public static ResizeAdorner GetResizeAdorner(FrameworkElement element, bool isParent)
        {
            
            UIElement el = null;
            if (isParent == true)
            {
              el = element;
            }
            else
            {
                el = (UIElement)element.Parent;
            }

            if(el==null)
            return null;
           // GetAdornerLayer walks up the visual tree and returns null when no AdornerDecorator or
           // window layer is above the element.
           AdornerLayer al= System.Windows.Documents.AdornerLayer.GetAdornerLayer(el);
           if (al != null)
           {
               Adorner[] adoArr = al.GetAdorners(el);
               if (adoArr != null)
               {
                   if (adoArr.Length > 0)
                   {
                       foreach (Adorner ado in adoArr)
                       {
                           // Exact type match, so adorners derived from ResizeAdorner are not
                           // returned.
                           if (ado.GetType() == typeof(ResizeAdorner))
                           {
                               return (ResizeAdorner)ado;
                           }

                       }
                   }

               }

           }
           return null;


        }

        public static void SetUIOpacityMask(UIElement element, string value)
        {
            
            // SetValue triggers UIOpacity_PropertyChanged when the value differs, which updates
            // the parent-level adorner. The lines below update an adorner attached to the element
            // itself.
            element.SetValue(UIOpacityMaskProperty, value);
            if(PhotoPage.GetResizeAdorner((FrameworkElement)element,true)!=null)
            {
                PhotoPage.GetResizeAdorner((FrameworkElement)element,true).UpdateOpacityMask();
            }
        }
        public static string GetUIOpacityMask(UIElement element)
        {
            return (string)element.GetValue(UIOpacityMaskProperty);
        }
        /// <summary>
        /// Lets the grid's own adorner raise its resize notification after the grid's content has
        /// changed. Nothing happens when the grid has no adorner.
        /// </summary>
        public void FireImageObjectChanged(Grid gd)
        {
            ResizeAdorner ra=GetResizeAdorner(gd,true);
            if(ra!=null)
            {
                ra.FireResized();
            }
        }
        /// <summary>
        /// Finds an executable path in two registry places under HKLM: first the default value of
        /// the App Paths entry, then the shell open command of the registered application. Any
        /// registry exception leaves the path as "".
        /// </summary>
        public bool OpenWithPhotoshop(FrameworkElement obj)
        {
            string pshop = "";
            try
            {
                //leggi le informazioni direttamente dal registro per ben 2 livelli di profondità
              Microsoft.Win32.RegistryKey key= Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Photoshop.exe");
                if (key != null)
                {
                    pshop = (string)key.GetValue("");
                }
                else
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Applications\Photoshop.exe\shell\open\command");
                    if (key != null)
                    {
                        // The command text holds a quoted "%1" placeholder. For example, "X.exe"
                        // "%1" becomes "X.exe" once the placeholder is dropped, and X.exe once the
                        // quotes are removed and the text is trimmed.
                        pshop = ((string)key.GetValue("")).Replace("\"%1\"", "").Replace("\"", "").Trim();
                    }
                }

            }
            catch { }

            // Returns false only when no existing executable was resolved. When there is no source
            // file, it still returns true without starting anything.
            if (!File.Exists(pshop))
            {
                return false;
            }
            
            string file = GetSourceFile(obj);
            if (file != "")
            {
                // The file path is wrapped in quotes so a path with spaces reaches the program as
                // a single argument.
                System.Diagnostics.Process.Start(pshop, "\"" + file + "\"");

            }

            return true;
        }

        /// <summary>
        /// Only a Grid can carry an image path here. Its ImageUri is returned when it names a file
        /// that exists on disk. Anything else yields "", which callers such as OpenWithPhotoshop
        /// treat as no file.
        /// </summary>
        public string GetSourceFile(FrameworkElement obj)
        {
            //uno degli oggetti puo avere impressa questa immagine
            if (obj is Grid)
            {
                Grid g = (Grid)obj;
                string val = "";
                // Guards against an explicit null, since File.Exists(null) would simply return
                // false anyway.
                if ((string)g.GetValue(PhotoPage.ImageUriProperty) != null) val = (string)g.GetValue(PhotoPage.ImageUriProperty);

                if (File.Exists(val))
                {
                    return val;
                }

            }
            return "";
        }

       
        #endregion


        #region utilities

       

        /// <summary>
        /// Holds lists of elements and is constructed with 10.
        /// </summary>
        private CircularBuffer<List<FrameworkElement>> undolevels = new CircularBuffer<List<FrameworkElement>>(10);
        private string xamlCopy = "";       

        


        /// <summary>
        /// Dispose clears this reference along with pageAdo.
        /// </summary>
        private AdornerDecorator ado=null;

        //
        private Canvas copyCanvas = null;


        //abilita la funzione di magnetismo sul canvas
        private bool isMagneting = false;

        //contiene gli oggetti selezionati
        private IList<Object> selectedObjects = new List<Object>();

        
        #endregion
        

        #region Boolean dependency properties

        /// <summary>
        /// Bubbling routed event owned by PhotoPage, so handlers on ancestors of the raising
        /// element also receive it.
        /// </summary>
        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent("Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PhotoPage));

        /// <summary>
        /// Each attached property is registered with PhotoPage as owner and a false default.
        /// LockMove has no Get/Set accessor in this file.
        /// </summary>
        public static readonly DependencyProperty LockMoveProperty = DependencyProperty.RegisterAttached("LockMove", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty LockResizeStretchProperty = DependencyProperty.RegisterAttached("LockResizeStretch", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty LockResizeProperty = DependencyProperty.RegisterAttached("LockResize", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty LockRotateProperty = DependencyProperty.RegisterAttached("LockRotate", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty SolidBackgroundProperty = DependencyProperty.RegisterAttached("SolidBackground", typeof(SolidColorBrush), typeof(PhotoPage), new PropertyMetadata(null));
        public static readonly DependencyProperty IsPartOfTemplateProperty = DependencyProperty.RegisterAttached("IsPartOfTemplate", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty LockCropProperty = DependencyProperty.RegisterAttached("LockCrop", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty LockDropPhotoProperty = DependencyProperty.RegisterAttached("LockDropPhoto", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty IsPartPhotoLayoutProperty = DependencyProperty.RegisterAttached("IsPartPhotoLayout", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        /// <summary>
        /// The change callback is attached only to WaterEffect among the bool properties.
        /// </summary>
        public static readonly DependencyProperty WaterEffectProperty = DependencyProperty.RegisterAttached("WaterEffect", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false, WaterEffect_PropertyChanged));


       
        #endregion


        #region String dependecy property

        /// <summary>
        /// The default is an empty string, so an unset element and an explicitly empty path read
        /// the same.
        /// </summary>
        public static readonly DependencyProperty ImageUriProperty = DependencyProperty.RegisterAttached("ImageUri", typeof(string), typeof(PhotoPage), new PropertyMetadata(""));
        public static readonly DependencyProperty StyleNameProperty = DependencyProperty.RegisterAttached("StyleName", typeof(string), typeof(PhotoPage), new PropertyMetadata("Nuovo stile"));
        public static readonly DependencyProperty IsCoverBackgroundProperty = DependencyProperty.RegisterAttached("IsCoverBackground", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));

        /// <summary>
        /// Double defaults must be written as 0.0: WPF rejects a boxed int default for a double
        /// property when it is registered.
        /// </summary>
        public static readonly DependencyProperty ImageRotateAngleProperty = DependencyProperty.RegisterAttached("ImageRotateAngle", typeof(double), typeof(PhotoPage), new PropertyMetadata(0.0));
        public static readonly DependencyProperty DistorciProperty = DependencyProperty.RegisterAttached("Distorci", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty ImageScaleXProperty = DependencyProperty.RegisterAttached("ImageScaleX", typeof(double), typeof(PhotoPage), new PropertyMetadata(0.0));

        public static readonly DependencyProperty IsCustomUserModelProperty = DependencyProperty.RegisterAttached("IsCustomUserModel", typeof(bool), typeof(PhotoPage), new PropertyMetadata(false));
        public static readonly DependencyProperty ImageScaleYProperty = DependencyProperty.RegisterAttached("ImageScaleY", typeof(double), typeof(PhotoPage), new PropertyMetadata(0.0));
        /// <summary>
        /// Null default plus a change callback. The callback does not run for the initial default,
        /// only for actual changes.
        /// </summary>
        public static readonly DependencyProperty UIOpacityMaskProperty = DependencyProperty.RegisterAttached("UIOpacityMask", typeof(string), typeof(PhotoPage), new PropertyMetadata(null, UIOpacity_PropertyChanged));

        #endregion

        #region langs and languages
        //lingua attualmente usata 
        private static string _lang = "it-IT";

       


        //contiene la lingua caricata come dizionario
        private static Dictionary<string, XmlDocument> languages_xml = new Dictionary<string, XmlDocument>();

        //cartella di location delle lingue
        private static string _lang_location = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

        
        #endregion

        

        //gestito da photobook
        private bool _divide = false;
        private int _divide_rows = 0;
        private int _divide_cols = 0;

        private PageTypes pageType = PageTypes.Book;

        private bool isRendering = false;
        private bool showPageRulers = true;

        private PageLayout pg = new PageLayout();

        private double _securityBorder = 0;

        private System.Windows.Media.Imaging.BitmapSource layerMask = null;

        private FrameworkElement mLay = null;

        private bool _haschanged = false;
        /// <summary>
        /// Initialized to 800.
        /// </summary>
        private int _decodepixelHeight = 800;

        private string _fixedpreview = "";
        private bool _isLayout = false;
        private bool _isCover = false;
        private bool _canAddElements = true;
        private bool _enableSuggest = false;
        private string _leftTitle = "";
        private string _rightTitle = "";


        private BitmapSource _layerDisplay = null;

        private double securityBorderCM = 0;
        //security border per la cover

        private DoubleCollection verticalSeparator = new DoubleCollection();



        /// <summary>
        /// Starts true.
        /// </summary>
        private bool _WorkInRealSize = true;
      

        /// <summary>
        /// Context menu objects created with the page; Dispose detaches only this.ContextMenu.
        /// </summary>
        ContextMenu cm = new ContextMenu();

        ContextMenu cmCanvas = new ContextMenu();

        

        private Color _clr_line1 = Colors.White;
        private Color _clr_line2 = Colors.Black;
        private int _clr_switch_size = 5;

        

        //alterna backlayer
        private bool _toggleBgLayer = true;

        //quando aggiungo una collezione non mi interessano le randomdragover
        private bool adding_collection = false;

        public delegate void BeforeChangeH();

        public delegate void AfterPasteH(FrameworkElement newElement);

        //redirect document view (tab item)
        public delegate void SelectionChangedH(object sender, SelectionChangedEventArgs e);
        public delegate void ImageDeletedH(string fname);
        /// <summary>
        /// The ref parameter lets a handler write the flag back to whoever raises the event.
        /// </summary>
        public delegate void ImageAddedH(string fname,ref bool continua);
        public delegate void PageSizeChangedH(Size newSize);
        public delegate void DoubleClickPhotoH(FrameworkElement obj);

        public enum Allineamento { Sinistra, Destra, Centro, Alto, Basso };


        public event PropertyChangedEventHandler PropertyChanged;
        

       
        /// <summary>
        /// The field initializers above set up the page; the constructor adds its page adorner.
        /// </summary>
        public PhotoPage()
            : base()
        {
            // Field initializers have already run by this point, so the page adorner is created on
            // a fully initialized page.
            CreatePageAdorner();
        }

        

       
        
        //classe per la dispose : rilascia risorse non gestite

    public void Dispose()
    {
        // For each direct child, removes its adorners and frees the bitmaps of Images that are
        // either the child itself or direct children of a Grid. Images nested deeper are not
        // visited.
        foreach (FrameworkElement fe in this.Children)
        {
            DestroyAdorners(fe);
            //se si tratta di grid provvedo all'eliminazione dell'eventuale image bitmap cachata
            if (fe is Grid)
            {
                foreach (FrameworkElement fg in ((Grid)fe).Children)
                {
                    if (fg is Image)
                    {
                        destroyBitmap(fg as Image);
                    }
                }
            }
            if (fe is Image) destroyBitmap(fe as Image);
        }
        // Clearing happens after the loop, because changing Children while enumerating it would
        // throw.
        this.Children.Clear();
        pageAdo = null;
        ado = null;
        this.ContextMenu = null;
        // Forces a full collection and then blocks until pending finalizers have run, so resources
        // held by the dropped bitmaps and elements are reclaimed before Dispose returns.
        GC.Collect();
        GC.WaitForPendingFinalizers();
     

      
       
    }
    }
}
