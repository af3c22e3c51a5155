/*
 * Lists image categories and files for clip art, templates or opacity masks, each kept in its own
 * subfolder of the program's Composer folder. The static currentType selects the subfolder that
 * graphicsPath points to, so it must be set before any lookup, and it affects every caller of this
 * class. Categories are the non-empty subfolders. File lists combine the .jpg and .png files found
 * directly inside them. The folder properties create missing directories on every read.
 */
using System;
using System.Windows.Controls;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;


namespace GarvaNex
{
    /// <summary>
    /// Анализирует группы картинок Clip Art
    /// </summary>
    static public class TemplateManager
    {
        /// <summary>
        /// Member names are used verbatim as folder names through ToString, so renaming a member
        /// changes which folder is read.
        /// </summary>
        public enum TemplateType
        {
            ClipArt,
            Templates,
            OpacityMask
        }
        public static TemplateType currentType = TemplateType.Templates;
        /// <summary>
        /// Returns the path without a trailing separator; callers add "\\" before the category
        /// name.
        /// </summary>
        public static string graphicsPath
        {
            get
            {
                string dir = currentType.ToString();
                if(!Directory.Exists(App.programDir + "Composer\\"))
                    Directory.CreateDirectory(App.programDir + "Composer\\");

                if (!Directory.Exists(App.programDir + "Composer\\" + dir))
                    Directory.CreateDirectory(App.programDir + "Composer\\" + dir);

                return App.programDir + "Composer\\" + dir;
            }
        }
        /// <summary>
        /// Also ensures that a fixed folder under the local application-data directory exists,
        /// although the returned path is the Temp folder under Composer.
        /// </summary>
        public static string tempPath
        {
            get
            {
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ZalroRio Pro"))
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ZalroRio Pro");

                if (!Directory.Exists(App.programDir + "Composer" ))
                    Directory.CreateDirectory(App.programDir + "Composer" );
                if (!Directory.Exists(App.programDir + "Composer\\Temp"))
                    Directory.CreateDirectory(App.programDir + "Composer\\Temp");


                return App.programDir + "Composer\\Temp";
            }
        }

        /// <summary>
        /// Process-wide bitmap dictionaries keyed by string; nothing in this class adds to them or
        /// clears them.
        /// </summary>
        public static Dictionary<string, System.Windows.Media.Imaging.BitmapSource> ImageCache = new Dictionary<string, BitmapSource>();
        public static Dictionary<string, System.Windows.Media.Imaging.BitmapSource> MaskCache = new Dictionary<string, BitmapSource>();

        /// <summary>
        /// Returns raw folder names, or their translations when a translator is given.
        /// GetGraphicsTemplateFiles and GetGraphics call it without a translator and use the raw
        /// names as paths.
        /// </summary>
        public static List<string> GetCategories(BelroTor.i18n translator = null)
        {
            List<string> res = new List<string>();
            foreach (string folder in Directory.GetDirectories(graphicsPath))
            {
                // Side effect: an empty category folder is deleted. One holding only subfolders
                // fails to delete and is left out of the list.
                if (Directory.GetFiles(folder).Length == 0)
                {
                    try
                    {
                        Directory.Delete(folder, false);
                    }
                    catch
                    { }
                }
                else
                {
                    string category = Path.GetFileName(folder);
                    if (translator != null)
                    {
                        category = translator.GetProductString(category);
                    }
                    res.Add(category);
                }

            }
            return res;
        }

        public static List<string> GetGraphicsTemplateFiles(string replace_prefix = "")
        {
            List<string> response = new List<string>();
            foreach (string cat in GetCategories())
            {

                // Union removes duplicates between the two patterns. Only files directly inside
                // each category folder are listed, not those in deeper subfolders.
                foreach (string s in Directory.GetFiles(graphicsPath + "\\" + cat, "*.jpg").Union(Directory.GetFiles(graphicsPath + "\\" + cat, "*.png")))
                {
                    if (s != "")
                    {
                        // Each path is lowercased, its graphicsPath prefix is replaced by
                        // replace_prefix, and backslashes become slashes. For graphicsPath
                        // C:\P\Composer\Templates, file C:\P\Composer\Templates\Frames\A.png and
                        // prefix "tpl", the result is "tpl/frames/a.png".
                        response.Add(s.ToLower().Replace(graphicsPath.ToLower(), replace_prefix).Replace('\\', '/'));
                    }
                }

            }
            return response;
        }

        /// <summary>
        /// Returns one element per image in the selected category. The translator changes only the
        /// display names, never the paths.
        /// </summary>
        public static List<TemplatesElement> GetGraphics(BelroTor.i18n translator = null, int categoryIndex = 0)
        {
            List<TemplatesElement> response = new List<TemplatesElement>();
            // categoryIndex must be below the number of categories or the indexer throws; with
            // none, graphicsPath itself is read. Order follows Directory.GetDirectories after empty
            // folders are dropped.
            List<string> categories = TemplateManager.GetCategories();
            string category = categories.Count > 0 ? categories[categoryIndex] : "";

            foreach (string m in Directory.GetFiles(graphicsPath + "\\" + category, "*.jpg").Union(Directory.GetFiles(graphicsPath + "\\" + category, "*.png")))
            {
                TemplatesElement te = new TemplatesElement();
                // The same image path serves as both mask and preview, and its file name without
                // extension becomes the Name.
                te.maskFilePath = m;
                te.previewFilePath = m;
                te.Name = Path.GetFileNameWithoutExtension(te.maskFilePath);
                if (translator != null)
                    te.Name = translator.GetProductString(te.Name);
                if (te.maskFilePath != "")
                {
                    response.Add(te);
                }
            }
            return response;
        }
    }
}
