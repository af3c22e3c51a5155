/*
 * Lists the composer's graphics on disk, where each GraphicsType has its own folder under
 * App.programDir + "Composer\" and each subfolder of that is a category. The static currentType
 * chooses the folder that graphicsPath resolves, so all three listing methods read whichever type
 * was set last. Paths are built from untranslated folder names; a translator only changes the
 * names handed back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BelroTor;

namespace GarvaNex
{
    public static class GraphicsManager
    {
        public enum GraphicsType { ClipArt, Template, OpacityMask }
        /// <summary>
        /// Every read creates Composer and the type's subfolder if they are missing. For Template
        /// it returns programDir + "Composer\Template" with no trailing separator, so callers add
        /// "\\" themselves.
        /// </summary>
        public static string graphicsPath
        {
            get
            {
                string graphicsSubfolder = currentType.ToString();
                if (!Directory.Exists(App.programDir + "Composer\\"))
                    Directory.CreateDirectory(App.programDir + "Composer\\");
                if (!Directory.Exists(App.programDir + "Composer\\" + graphicsSubfolder))
                    Directory.CreateDirectory(App.programDir + "Composer\\" + graphicsSubfolder);
                return App.programDir + "Composer\\" + graphicsSubfolder;
            }
        }

        /// <summary>
        /// Makes sure a folder under the user's local application data exists, but the path it
        /// returns is Composer\Temp under App.programDir.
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
        /// Shared by every caller; changing it moves all later graphicsPath reads to another
        /// folder.
        /// </summary>
        public static GraphicsType currentType = GraphicsType.ClipArt;

        public static Dictionary<string, BitmapSource> ImageCache = new Dictionary<string, BitmapSource>();
        public static Dictionary<string, BitmapSource> MaskCache = new Dictionary<string, BitmapSource>();

        public static List<string> GetCategories(i18n translator = null)
        {
            List<string> tmpCategories = new List<string>();
            foreach (string directory in Directory.GetDirectories(graphicsPath))
            {
                // GetFiles looks only at this level, so a category holding only subfolders counts
                // as empty. The non-recursive delete then throws, the error is swallowed, and the
                // folder stays on disk unlisted.
                if (Directory.GetFiles(directory).Length == 0)
                {

                    try
                    {
                        Directory.Delete(directory, false);
                    }
                    catch {};
                }
                else
                {
                    string directoryName = Path.GetFileName(directory);
                    if (translator != null)
                    {
                        // The translated name replaces the folder name, so results built with a
                        // translator are for display only, not for paths.
                        directoryName = translator.GetProductString(directoryName);
                    }
                    tmpCategories.Add(directoryName);
                }

            }
            return tmpCategories;
        }

        public static List<string> GetGraphicsClipArtFiles(string replace_prefix = "")
        {
            List<string> gr_files = new List<string>();

            // Called without a translator so each entry is the real folder name used in the paths
            // below.
            var categories = GetCategories();
            foreach (string category in categories)
            {
                foreach (string file in Directory.GetFiles(graphicsPath + "\\" + category, "*.jpg").Union(Directory.GetFiles(graphicsPath + "\\" + category, "*.png")))
                {
                    if (file != "")
                    {
                        // With graphicsPath C:\App\Composer\ClipArt, file ...\Animals\Cat.PNG and
                        // prefix "img", the lowercased path loses its folder prefix to "img" and
                        // its backslashes become slashes, giving "img/animals/cat.png".
                        gr_files.Add(file.ToLower().Replace(graphicsPath.ToLower(), replace_prefix).Replace('\\', '/'));
                    }
                }
            }
            return gr_files;
        }


        /// <summary>
        /// Returns a list of GraphicsElement objects from a certain category directory
        /// </summary>
        /// <param name="translator">Null if no translation is needed</param>
        public static List<GraphicsElement> GetGraphics(i18n translator = null, int categoryIndex = 0)
        {
            List<GraphicsElement> gElements = new List<GraphicsElement>();

            List<string> categories = GetCategories();
            // categoryIndex indexes the untranslated list in enumeration order; with no categories
            // the empty name makes the search run in graphicsPath itself.
            string category = categories.Count > 0 ? categories[categoryIndex] : "";

            // Union merges the .jpg and .png results and drops duplicate paths, listing the .jpg
            // files first.
            foreach (string file in Directory.GetFiles(graphicsPath + "\\" + category,"*.jpg" ).Union(Directory.GetFiles(graphicsPath + "\\" + category, "*.png")))
            {
                GraphicsElement grElem = new GraphicsElement();
                grElem.maskFilePath = file;
                grElem.previewFilePath = file;

                grElem.Name = Path.GetFileNameWithoutExtension(grElem.maskFilePath);
                if (translator != null)
                    grElem.Name = translator.GetProductString(grElem.Name);

                if (grElem.maskFilePath != "")
                {
                    gElements.Add(grElem);
                }
            }
            return gElements;
        }
    }
}
