using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GarvaNex.ImagingWrapper;
using BelroTor;
using System.Windows.Shapes;
using System.Drawing.Text;
using System.Windows.Media.Effects;
using System.IO.Compression;
using System.Windows.Threading;
using System.Windows.Media.TextFormatting;

namespace GarvaNex
{
    /// <summary>
    /// Static helpers for the overlay graphics folders; every path depends on currentType at the
    /// time of the call.
    /// </summary>
    public static class OpacityManager
    {


        public enum OpacityType { ClipArt, Opacity, OpacityMask};
        public static OpacityManager.OpacityType currentType = OpacityType.OpacityMask;

        public static Dictionary<string, BitmapSource> ImageCache = new Dictionary<string, BitmapSource>();
        public static Dictionary<string, BitmapSource> MaskCache = new Dictionary<string, BitmapSource>();
        
        /// <summary>
        /// Resolves to Composer\&lt;currentType&gt; under App.programDir and creates it on each
        /// read, so callers can enumerate it without checking. Changing currentType switches the
        /// folder for all later calls.
        /// </summary>
        public static string graphicsPath
        {
            get
            {
                string type = currentType.ToString();
                if(!Directory.Exists(App.programDir + "Composer\\"))
                    Directory.CreateDirectory(App.programDir + "Composer\\");

                if (!Directory.Exists(App.programDir + "Composer\\"+type))
                    Directory.CreateDirectory(App.programDir + "Composer\\" +type);
                return App.programDir + "Composer\\" + type;
            }
        }

        /// <summary>
        /// Reading this also creates the ZalroRio Pro folder in local application data, but the
        /// returned path is Composer\Temp under App.programDir.
        /// </summary>
        public static string tempPath
        {
            get
            {

                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ZalroRio Pro"))
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ZalroRio Pro");

                if (!Directory.Exists(App.programDir + "Composer"))
                    Directory.CreateDirectory(App.programDir + "Composer");

                if (!Directory.Exists(App.programDir + "Composer\\Temp"))
                    Directory.CreateDirectory(App.programDir + "Composer\\Temp");
                
                return App.programDir + "Composer\\Temp";
            }
        }

        /// <summary>
        /// Categories are subfolders of graphicsPath. An empty folder is deleted; one holding only
        /// subfolders fails to delete, and the failure is ignored, so a category without files
        /// is never listed. With a translator the names may no longer match folder names, so
        /// path-building callers call this without one.
        /// </summary>
        public static List<string> GetCategories(i18n translator=null)
        {
            List<string> result = new List<string>();
            foreach (var item in Directory.GetDirectories(graphicsPath))
            {
                if (Directory.GetFiles(item).Length == 0)
                {
                    try
                    {
                        Directory.Delete(item, false);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    string folder = System.IO.Path.GetFileName(item);
                    if(translator!=null)
                    {
                        folder = translator.GetProductString(folder);
                    }
                    result.Add(folder);

                }
            }
            return result;
        }

       /// <summary>
       /// Example: &lt;graphicsPath&gt;\Frames\Gold.PNG with prefix "img" gives
       /// "img/frames/gold.png". The whole path is lowercased first, which is why graphicsPath is
       /// lowercased too before the prefix is replaced.
       /// </summary>
       public static List<string> GetGraphicsTemplateFiles(string replace_prefix="")
        {

            List<string> result = new List<string>();
            foreach (var category in GetCategories())
            {
                                              

                // Union drops any path returned by both pattern searches.
                foreach (string file in Directory.GetFiles(graphicsPath + "\\" + category, "*.jpg").Union(Directory.GetFiles(graphicsPath + "\\" + category, "*.png")))
                {
                    if (file != "")
                    {

                        result.Add(file.ToLower().Replace(graphicsPath.ToLower(), replace_prefix).Replace('\\', '/'));
                    }

                }
            }
            return result;
        }

        

        
        
        /// <summary>
        /// categoryIndex is a position in the untranslated category list at call time; an index
        /// past the end throws ArgumentOutOfRangeException; with no categories, graphicsPath itself
        /// is read. Only Name is translated; file paths
        /// keep the folder names.
        /// </summary>
        public static List<OpacityElement> GetGraphics (i18n translator=null, int categoryIndex=0)
        {
            List<OpacityElement> result = new List<OpacityElement>();
            List<string> categories = GetCategories();
            string category = categories.Count > 0 ? categories[categoryIndex] : "";

            
            foreach (string file in Directory.GetFiles(graphicsPath + "\\" + category, "*.jpg").Union(Directory.GetFiles(graphicsPath + "\\" + category, "*.png")))
            {

                OpacityElement p = new OpacityElement();


                // The same file serves as both mask and preview.
                p.maskFilePath = file;
                p.previewFilePath = file;
                p.Name = System.IO.Path.GetFileNameWithoutExtension(p.maskFilePath);
                if (translator != null)
                    p.Name = translator.GetProductString(p.Name);

                if (p.maskFilePath != "")
                {
                    result.Add(p);
                }

            }



            return result;
        }

       
    }
}
