/*
 * Finds and maintains the product layouts stored under App.programDir plus Composer and turns them
 * into lists for the rest of the program. Each path property creates its folders on every read, so
 * the returned directory exists. App.FeatureIsPresent("customlayouts") selects the mode. With the
 * feature, each category folder holds .cld zip packages. Without it, a folder holds .jpg previews
 * paired with .png masks and optional display.*.png images. Every method rescans the disk. Without
 * the feature, GetCategories deletes category folders that have no .jpg. GetProductsFiles deletes
 * unpaired images in either mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace GarvaNex
{
    public static class ProductManager
    {
        // Prodotti: Layout
        public static string productPath
        {
            get //identifica productPath per cercare i file
            {
                // The feature chooses the folder: Custom Layouts with it, Layouts without it. The
                // two sets of categories are never merged.
                string layoutFolder = "Layouts"; //verifica la feature multilayout
                if (App.FeatureIsPresent("customlayouts")) layoutFolder = "Custom Layouts";
                // Every read repeats these existence checks, including each time a loop below
                // reads productPath again.
                if (!Directory.Exists(App.programDir + "Composer")) Directory.CreateDirectory(App.programDir + "Composer");
                if (!Directory.Exists(App.programDir + "Composer\\" + layoutFolder)) Directory.CreateDirectory(App.programDir + "Composer\\" + layoutFolder);

                return App.programDir + "Composer\\" + layoutFolder;
            }
        }

        //Editor mask: template salvati dall'utente
        public static string savedTemplatesPath
        {
            get
            {
                // Same create-on-read pattern as productPath, returning the Saved Templates
                // subfolder of Composer.
                if (!Directory.Exists(App.programDir + "Composer")) Directory.CreateDirectory(App.programDir + "Composer");
                if (!Directory.Exists(App.programDir + "Composer\\Saved Templates")) Directory.CreateDirectory(App.programDir + "Composer\\Saved Templates");

                return App.programDir + "Composer\\Saved Templates";
            }
        }

        //Editor mask: Mask temporanea
        public static string tempPath
        {
            get
            {
                // Same create-on-read pattern, returning the Temp subfolder of Composer.
                if (!Directory.Exists(App.programDir + "Composer")) Directory.CreateDirectory(App.programDir + "Composer");
                if (!Directory.Exists(App.programDir + "Composer\\Temp")) Directory.CreateDirectory(App.programDir + "Composer\\Temp");

                return App.programDir + "Composer\\Temp";
            }
        }

        //Restituisce la lista delle cartelle
        public static List<string> GetCategories(BelroTor.i18n translator = null)
        {
            // Returns folder names, not paths. With a translator, each name is replaced by
            // translator.GetProductString and can no longer be joined to productPath. That is why
            // GetProductsFiles and GetProducts call this without one.
            var returnList = new List<string>();

            if (App.FeatureIsPresent("customlayouts"))
            {
                // With custom layouts, every subfolder is listed, empty or not, and nothing is
                // deleted.
                foreach (var folder in Directory.GetDirectories(productPath))
                {
                    string folderName = Path.GetFileName(folder);
                    if (translator != null)
                    {
                        folderName = translator.GetProductString(folderName);
                    }
                    returnList.Add(folderName);
                }
            }
            else
            {
                // Without the feature, a category counts only if it holds at least one .jpg. Any
                // other folder is deleted with its contents; for example, a folder holding only a
                // .png is removed. If the delete fails, the error is ignored and the folder is
                // still left out of the list.
                foreach (var folder in Directory.GetDirectories(productPath)) //elimina cartelle inutilizzate
                {
                    int count = Directory.GetFiles(folder, "*.jpg").Length;
                    if (Directory.GetFiles(folder).Length == 0 || count == 0)
                    {
                        try { Directory.Delete(folder, true); }
                        catch { }
                    }
                    else
                    {
                        string folderName = Path.GetFileName(folder);
                        if (translator != null)
                        {
                            folderName = translator.GetProductString(folderName);
                        }
                        returnList.Add(folderName);
                    }
                }
            }
            return returnList;
        }


        public static List<string> GetProductsFiles(string replace_prefix = "")
        {
            // Collects lower-cased, slash-separated paths relative to productPath for every paired
            // product image, and deletes unpaired images along the way. It does not check the
            // customlayouts feature.
            var results = new List<string>();
             foreach (var category in GetCategories())
             {
                foreach (var productFile in Directory.GetFiles(productPath + "\\" + category, "*.jpg"))
                {
                    // A .jpg is usable only if a .png with the same name sits beside it. The
                    // display image is looked up as display.<name>.png in that same folder.
                    var maskFilePath = File.Exists(Path.ChangeExtension(productFile, ".png")) ? Path.ChangeExtension(productFile, ".png") : "";
                    var displayFilePath = maskFilePath != "" ? Path.GetDirectoryName(maskFilePath) + "\\display." + Path.GetFileName(maskFilePath) : "";
                    displayFilePath = File.Exists(displayFilePath) ? displayFilePath : "";
                    var previewFilePath = productFile;

                    // Per product the order is mask, then display image if present, then the .jpg
                    // preview. Example: with productPath C:\P\Composer\Layouts and an empty
                    // replace_prefix, C:\P\Composer\Layouts\Mugs\Cup.png is lower-cased, has the
                    // prefix removed, and becomes /mugs/cup.png.
                    if (maskFilePath != "")
                        results.Add(maskFilePath.ToLower().Replace(productPath.ToLower(),replace_prefix).Replace('\\', '/'));

                    if (maskFilePath != "" && displayFilePath != "")
                        results.Add(displayFilePath.ToLower().Replace(productPath.ToLower(), replace_prefix).Replace('\\', '/'));

                    if (maskFilePath != "" && previewFilePath != "")
                        results.Add(previewFilePath.ToLower().Replace(productPath.ToLower(), replace_prefix).Replace('\\', '/'));

                    // A .jpg with no mask is deleted. If the delete fails the error is ignored,
                    // the file stays on disk, and it is left out of the results again on the next
                    // scan.
                    if (maskFilePath == "")
                    {
                        try { File.Delete(productFile); }
                        catch { }
                    }

                }
                // The second pass deletes mask .png files that have no .jpg beside them. Files
                // whose name starts with display. are skipped here, whether or not their mask
                // exists.
                foreach (var productFile in Directory.GetFiles(productPath + "\\" + category, "*.png"))
                {
                    if (!Path.GetFileNameWithoutExtension(productFile).ToLower().StartsWith("display."))
                    {
                        var previewFilePath = File.Exists(productFile.Replace(".png", ".jpg")) ? productFile.Replace(".png", ".jpg") : "";
                        if (previewFilePath == "")
                        {
                            try { File.Delete(productFile); }
                            catch { }
                        }
                    }
                }
             }
            return results;
        }
            
        //Restituisce la lista dei prodotti in una data categoria
        public static List<LayoutProduct> GetProducts(BelroTor.i18n translator = null, int categoryIndex = 0)
        {
            var returnList = new List<LayoutProduct>();
            string categoryName = "";
            // categoryIndex indexes the untranslated category list and must be in range when
            // categories exist. With no categories, the name stays empty and productPath itself is
            // scanned. GetCategories runs twice here, and without the feature each run can prune
            // folders.
            if (GetCategories().Count > 0)
            {
                categoryName = GetCategories()?[categoryIndex];
            }

            if(App.FeatureIsPresent("customlayouts"))
            {
                foreach (var productFile in Directory.GetFiles(productPath + "\\" + categoryName, "*.cld")) //carica i file CLD
                {
                    FileStream file = null;
                    try
                    {
                        // Each .cld file is read as a zip archive and opened with FileShare.None,
                        // so no other open of it can share the file while this read lasts.
                        file = new FileStream(productFile, FileMode.Open, FileAccess.Read, FileShare.None);
                        var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read);

                        string cldFileName = "";
                        System.IO.Compression.ZipArchiveEntry cldPreview = null;
                        // If several entries end in .cld, the last one wins, and its base name
                        // becomes the product name. The preview must be an entry named exactly
                        // that base name plus .png, case included. With no .cld entry, the name
                        // stays empty.
                        foreach (var entry in zip.Entries)
                        {
                            if (System.IO.Path.GetExtension(entry.Name).ToLower().Replace(".", "") == "cld")
                            {
                                cldFileName = entry.Name;
                            }
                        }
                        foreach (var entry in zip.Entries)
                        {
                            if (System.IO.Path.GetFileNameWithoutExtension(cldFileName) + ".png" == entry.Name)
                            {
                                cldPreview = entry;
                            }
                        }
                        var layoutProduct = new LayoutProduct();
                        layoutProduct.Name = System.IO.Path.GetFileNameWithoutExtension(cldFileName);
                        if (translator != null) layoutProduct.Name = translator.GetProductString(layoutProduct.Name);
                        layoutProduct.cldFile = productFile;
                        if (cldPreview != null)
                        {
                            System.IO.Stream data = cldPreview.Open();
                            // The preview is copied into a MemoryStream and rewound to the start,
                            // so it stays readable after the archive and file are closed below.
                            layoutProduct.cldPreviewStream = new System.IO.MemoryStream();
                            data.CopyTo(layoutProduct.cldPreviewStream);
                            layoutProduct.cldPreviewStream.Seek(0, System.IO.SeekOrigin.Begin);
                            data.Close();
                        }
                        returnList.Add(layoutProduct);
                        zip.Dispose();
                        file.Close();
                    }
                    catch
                    {
                        // Any failure before the product is added, such as a file that is not a
                        // valid zip, closes the file and skips that product silently.
                        file?.Close();
                    }
                }
            }
            else 
            {

                // Without the feature, a product is a .jpg with a matching .png mask; the display
                // image is optional.
                foreach (var productFile in Directory.GetFiles(productPath + "\\" + categoryName, "*.jpg")) //carica i prodotti
                {
                    var layoutProduct = new LayoutProduct();
                    layoutProduct.maskFilePath = File.Exists(Path.ChangeExtension(productFile, ".png")) ? Path.ChangeExtension(productFile, ".png") : "";
                    var displayFilePath = layoutProduct.maskFilePath != "" ? Path.GetDirectoryName(layoutProduct.maskFilePath) + "\\display." + Path.GetFileName(layoutProduct.maskFilePath) : "";
                    layoutProduct.displayFilePath = File.Exists(displayFilePath) ? displayFilePath : "";
                    layoutProduct.previewFilePath = productFile;

                    // The name comes from the mask file, so a .jpg without a mask gets an empty
                    // name. Such entries are not added, and unlike in GetProductsFiles they are
                    // not deleted here.
                    layoutProduct.Name = Path.GetFileNameWithoutExtension(layoutProduct.maskFilePath);
                    if (translator != null) layoutProduct.Name = translator.GetProductString(layoutProduct.Name);

                    if (layoutProduct.maskFilePath != "")
                    {
                        returnList.Add(layoutProduct);
                    }
                }
            }
            return returnList;
        }


        //Cachig delle immagini
        public static Dictionary<string, BitmapSource> ImageCache = new Dictionary<string, BitmapSource>();
    }
}
