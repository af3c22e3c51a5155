/*
 * Fetches optional per-product extras (purchase, description and tutorial links plus a
 * description) from the update server. They are kept in a memory dictionary and as XML files under
 * Composer\ProductAdditionalCache. Callers use the shared Instance, call IsAvailable for a key to
 * fill the cache, then call Get to read the entry. IsAvailable compares an MD5 string from the
 * server with the local file's MD5 and downloads content only when they differ or no readable
 * local copy exists. ProductAdditional is the XML shape of both the download and the cached file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Windows;
using System.IO;

namespace GarvaNex
{
    /// <summary>
    /// Класс, отвечающий за отображения изменения отображения продуктов в приложении с помощью XML файлов
    /// </summary>
    public class ProductAdditionalManager
    {
        
        private static ProductAdditionalManager inst;
        
        /// <summary>
        /// Creates both folder levels on demand and returns a path ending in a backslash.
        /// IsAvailable appends the product key directly as the cache file name.
        /// </summary>
        public static string cacheDirectory
        {
            get
            {
                if (!Directory.Exists(App.programDir + "Composer"))
                    Directory.CreateDirectory(App.programDir + "Composer");

                if (!Directory.Exists(App.programDir + "Composer\\ProductAdditionalCache"))
                    Directory.CreateDirectory(App.programDir + "Composer\\ProductAdditionalCache");
                return App.programDir + "Composer\\ProductAdditionalCache\\";
            }
        }
        /// <summary>
        /// Created on the first call; every later call returns the same object, so its cache and
        /// WebClient are shared by all callers.
        /// </summary>
        static public ProductAdditionalManager Instance()
        {
            if (inst == null)
            {
                inst = new ProductAdditionalManager();
            }
            return inst;
        }
        private WebClient wc = new WebClient();
        private XmlSerializer _ser = new XmlSerializer(typeof(ProductAdditional));
        /// <summary>
        /// Keyed by product key. Only IsAvailable fills it and Get reads it; entries are never
        /// removed.
        /// </summary>
        Dictionary<string, ProductAdditional> _cache = new Dictionary<string, ProductAdditional>();


        /// <summary>
        /// Проверяет наличие дополнительной информации на сервере для данного прудукта
        /// </summary>
        /// <param name="productKey">Название продукта</param>
        public bool IsAvailable(string productKey)
        {
            bool result = false;
            bool _localFound = false;
            string _cacheFile = cacheDirectory + productKey;
            // Only the first call per key in the process does any disk or network work. Once the
            // key is in _cache, the method returns true at once.
            if (!_cache.ContainsKey(productKey))
            {
                if (File.Exists(_cacheFile))
                {
                    FileStream sww = new FileStream(_cacheFile, FileMode.Open);
                    // A local file that fails to parse is closed and treated as absent, so a fresh
                    // download will overwrite it.
                    try
                    {
                        ProductAdditional local = (ProductAdditional)_ser.Deserialize(sww);

                        _cache.Add(productKey, local);
                        sww.Close();
                        _localFound = true;
                    }
                    catch
                    {
                        if (sww.SafeFileHandle != null)
                            sww.Close();
                    }
                }

                // The server answers with an MD5 string. An empty answer leaves result false even
                // if a local copy was just cached; the next call for that key then returns true
                // from the cache.
                string request = UpdateManager.RemoteUrl + "ProductAdditionalPro.php?IsAvailable=" + productKey;
                // Any network or parse failure falls back to result = _localFound, so a readable
                // cached copy still counts as available while offline.
                try
                {
                    string md5Remote = wc.DownloadString(request);
                    if (md5Remote.ToLower().Trim() != "")
                    {
                        bool needupdate = false;
                        if (_localFound)
                        {
                            // Compared case-insensitively with the trimmed remote hash. The cache
                            // file holds exactly the trimmed XML written below, so its MD5 is that
                            // of the last saved content.
                            string local_md5 = UpdateManager.MD5File(_cacheFile);

                            if (local_md5.ToLower() != md5Remote.ToLower().Trim())
                            {
                                needupdate = true;
                            }
                        }
                        else
                        {
                            needupdate = true;
                        }
                        if (needupdate)
                        {
                            // The XML body reuses md5Remote. It is deserialized before the file is
                            // written, so a malformed reply throws into the catch and leaves the
                            // old file and cache entry in place.
                            request = UpdateManager.RemoteUrl + "ProductAdditionalPro.php?GetContent=" + productKey;
                            md5Remote = wc.DownloadString(request);
                            if (md5Remote.ToLower().Trim() != "")
                            {
                                StringReader og = new StringReader(md5Remote.Trim());
                                ProductAdditional Remote = (ProductAdditional)_ser.Deserialize(og);
                                if (!_localFound)
                                    _cache.Add(productKey, Remote);
                                else
                                {
                                    _cache[productKey] = Remote;
                                }
                                StreamWriter ss = new StreamWriter(_cacheFile, false);
                                ss.Write(md5Remote.Trim());
                                ss.Close();
                            }
                        }

                        // True whenever the server returned a non-empty hash, whether or not new
                        // content was downloaded.
                        result = true;
                    }
                }
                catch { result = _localFound; }

            }
            else
            {
                result = true;
                _localFound = true;
            }


            return result;
        }
        /// <summary>
        /// Returns null for any key that IsAvailable has not cached.
        /// </summary>
        public ProductAdditional Get(string productKey)
        {
            if (_cache.ContainsKey(productKey))
            {
                return _cache[productKey];
            }
            return null;
        }
    }
    /// <summary>
    /// Класс представляющий доп.информацию для одного отображаемого продукта
    /// </summary>
    [Serializable]
    public class ProductAdditional
    {
        /// <summary>
        /// URL ссылка на покупку продукта
        /// </summary>
        public string PurchaseURL { get; set; }
        /// <summary>
        /// URL ссылка на описание продукта
        /// </summary>
        public string DescriptionURL { get; set; }
        /// <summary>
        /// Описание продукта
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// URL ссылка на туториал
        /// </summary>
        public string TutorialURL { get; set; }
    }
}
