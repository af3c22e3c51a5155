/*
 * Checks for and fetches program and resource updates from a remote server, with every request
 * going through one shared WebClient. The base URLs have built-in defaults that Install.ini in the
 * program folder can override, and the endpoint URLs built from them are fixed when the class is
 * first used. Each resource sync method downloads a checksum list of 'md5;path' lines and compares
 * it with the files on disk. It returns a map of remote URL to local target, whose pairs fit
 * downloadFile's arguments, and a list of local files the server no longer lists. The software
 * methods compare a remote version string and MD5 with the running assembly and the downloaded
 * installer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.ComponentModel;

namespace GarvaNex
{
    public class UpdateManager
    {
        /// <summary>
        /// Win32 connection query, called from ConnectedToInternet; the flags it writes to
        /// Description are not read there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);
        
        #region constructors

        #endregion

        #region static properties

        /// <summary>
        /// Rereads Install.ini on every access. Each line whose lowercase form starts with
        /// 'remoteurl=' replaces the result with the rest of that line, trimmed. The last such line
        /// therefore wins, and the value keeps its original case. A line with spaces before the key
        /// does not match.
        /// </summary>
        public static string RemoteUrl
        {
            get
            {
                string result = "https://updates.example/zalrorio/update/";

                // The file is looked up as updatePath + name with no separator added, so
                // App.programDir must already end in one for the file to be found.
                if (File.Exists(updatePath + "Install.ini"))
                {
                    // If reading fails partway, the value found before the failure, or the
                    // default, is returned.
                    try
                    {

                        IEnumerable<string> lines = File.ReadLines(updatePath + "Install.ini");
                        foreach (var line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                if (line.ToLower().StartsWith("remoteurl="))
                                {
                                    result = line.Substring("remoteurl=".Length).Trim();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Static initializers run once, in textual order, when the class is first used. They
        /// capture RemoteUrl from Install.ini at that moment, so later edits to the file do not
        /// reach them. App.programDir must already hold the program folder by then.
        /// </summary>
        public static string ChecksumClipArt { get; } = RemoteUrl + "checksum4.php";
        public static string ChecksumTemplates { get; } = RemoteUrl + "checksum5.php";
        public static string ChecksumOpacity { get; } = RemoteUrl + "checksum2.php";
        public static string ChecksumMaschere { get; } = RemoteUrl + "checksum.php";
        public static string ChecksumProfilePro { get; } = RemoteUrl + "checksumprofilepro.php";
        
        /// <summary>
        /// Same Install.ini scan as RemoteUrl, but for the 'softwareurl=' key and with its own
        /// default.
        /// </summary>
        public static string SoftwareUrl {
            get
            {
                string result = "https://updates.example/zalrorio/updatev3/";

                if (File.Exists(updatePath + "Install.ini"))
                {
                    try
                    {

                        IEnumerable<string> lines = File.ReadLines(updatePath + "Install.ini");
                        foreach (var line in lines)
                        {
                            if (line.Trim() != "")
                            {
                                if (line.ToLower().StartsWith("softwareurl="))
                                {
                                    result = line.Substring("softwareurl=".Length).Trim();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Fixed at type initialization like the checksum URLs; the three version endpoints differ
        /// only in their query string.
        /// </summary>
        public static string SoftwareUpdateUrl { get; } = SoftwareUrl + "ver.php";
        public static string DownloadSoftwareUrl { get; } = SoftwareUrl + "ver.php?download=1";
        public static string DownloadSoftwareMD5Url { get; } = SoftwareUrl + "ver.php?md5=1";
        public static string RemoteSheetFormats { get; } = RemoteUrl + "resource/SheetFormats.xml";
        #endregion

        #region static methods

        /// <summary>
        /// Hashes the whole file and returns 32 lowercase hex characters. For hash bytes 0xAB,0x01
        /// the loop builds 'AB01' and ToLower gives 'ab01'. The sync methods compare this with the
        /// remote checksum by exact string equality, so the server's hashes must be lowercase too.
        /// A missing or locked file makes OpenRead throw to the caller.
        /// </summary>
        public static string MD5File(string filename)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                using (FileStream fs = System.IO.File.OpenRead(filename))
                {
                    byte[] hash = md5.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("X2"));
                    }

                    fs.Close();
                    return sb.ToString().ToLower();
                }
            }
        }

        /// <summary>
        /// True when path, after '.' and '..' are resolved by GetFullPath, lies under baseDir. The
        /// root always ends in a backslash, so with baseDir C:\Data the path C:\DataOld\x fails
        /// while C:\Data\x passes. A path like C:\Data\..\x resolves outside and fails. The
        /// comparison ignores case, as Windows file names do.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir + "\\");
            if (!root.EndsWith("\\"))
                root += "\\";
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Every download method in the class goes through this one WebClient instance.
        /// </summary>
        private static WebClient wc = new WebClient();

        public static string updatePath
        {
            get
            {
                return App.programDir;
            }
        }

        /// <summary>
        /// Fixed local path of the downloaded installer; GetLocalSoftwareMD5 hashes this same file.
        /// </summary>
        public static string GetLocalSoftwareDownload()
        {
            return updatePath + "new-version.exe";
        }

        /// <summary>
        /// Empty string when no installer file exists. GetRemoteSoftwareMD5 also returns empty on
        /// failure, so two empty results compare equal.
        /// </summary>
        public static string GetLocalSoftwareMD5()
        {
            if (File.Exists(updatePath + "new-version.exe"))
                return MD5File(updatePath + "new-version.exe");
            else return "";
        }

        /// <summary>
        /// Takes the first non-empty line of the md5 endpoint's reply. Splitting on CR, LF and both
        /// HTML break forms accepts plain-text and HTML replies alike. Any network failure, or a
        /// reply with no non-empty line, yields an empty string.
        /// </summary>
        public static string GetRemoteSoftwareMD5()
        {
                try
                {
                    string data = wc.DownloadString(DownloadSoftwareMD5Url);
                    string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                    if (linee.Length > 0)
                    {
                        return linee[0].Trim();
                    }
                }
                catch
                {

                }

            return "";
        }

        public static bool IsNewVersionAvailable()
        {
            bool result = false;
            try
            {
                string data = wc.DownloadString(SoftwareUpdateUrl);
                string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                if (linee.Length > 0)
                {
                    var sRemoteVersion = linee[0].Trim();

                    // A reply whose first line is only whitespace counts as no update.
                    if (sRemoteVersion != "")
                    {
                        var sLocalVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

                        if(sLocalVersion!= sRemoteVersion)
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Appends to a per-day log file in the program folder with the time, URL, message,
                // inner message and stack trace; the method then returns false.
                StreamWriter writer = new StreamWriter(App.programDir + "\\Exceptions - " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true);
                writer.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] UpdateManager - " + SoftwareUpdateUrl);
                writer.WriteLine("    " + ex.Message);
                if (ex.InnerException != null)
                    writer.WriteLine("        --> " + ex.InnerException.Message);
                writer.WriteLine("[ STACK:    \n" + ex.StackTrace.ToString() + "\n]  ");
                writer.Close();
            }

            return result;
        }

        /// <summary>
        /// Builds the download set for the mask folder. toverify holds local files as lowercase
        /// relative paths, which is why remote paths are lowercased before each lookup. A line
        /// 'hash;resource/maschere/a/b.png' yields key RemoteUrl + 'resource/maschere/a/b.png'. Its
        /// value is productPath + '\' + '\a\b.png', after the prefix is cut and slashes become
        /// backslashes.
        /// </summary>
        public static Dictionary<string, string> GetMaschereRemote(out bool ExceptionThrown, out List<string> toDel)
        {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> toverify = ProductManager.GetProductsFiles("resource/maschere");
            List<string> remoteMatchingFiles = new List<string>();

            try
            {
                // A duplicate path in the list makes result.Add throw. As with any network or
                // hashing error, ExceptionThrown is set and the entries gathered so far are
                // returned, while toDel stays empty because the deletion pass never ran.
                string data = wc.DownloadString(ChecksumMaschere);
                string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                data = null;

                foreach (var linea in linee)
                {
                    // Only the first two ';' fields are used. Extra fields are ignored, and a line
                    // with no path field fails the Length check below.
                    string[] v = linea.Split(new char[] { ';' });
                    if (v[0].Trim() != "")
                    {
                        // Entries whose target resolves outside productPath are dropped before
                        // anything is added.
                        if (v.Length > 1 && IsInsideFolder(ProductManager.productPath, ProductManager.productPath + "\\" + v[1].Replace("resource/maschere", "").Replace('/', '\\')))
                        {
                            // Any path containing maschere.dat is left out of both the download
                            // map and the matched list.
                            if(!v[1].ToLower().Contains("maschere.dat"))
                            { 
                                if (!toverify.Contains(v[1].ToLower()))
                                {
                                    // Not present locally, so it is always downloaded.
                                    result.Add(RemoteUrl + v[1], ProductManager.productPath + "\\" + v[1].Replace("resource/maschere", "").Replace('/', '\\'));
                                }
                                else
                                {
                                    // Hashes the local copy through the lowercased path; the
                                    // stored target keeps the remote casing.
                                    if (v[0].Trim() != MD5File(ProductManager.productPath + "\\" + v[1].ToLower().Replace("resource/maschere", "").Replace('/', '\\')))
                                    {
                                        result.Add(RemoteUrl + v[1], ProductManager.productPath + "\\" + v[1].Replace("resource/maschere", "").Replace('/', '\\'));
                                    }
                                    // Recorded whether or not the hash matched, so a changed file
                                    // is refreshed rather than deleted.
                                    remoteMatchingFiles.Add(v[1].ToLower());
                                }
                            }
                        }
                    }
                }

                // Reached only when the whole list was processed without error, so a failed
                // request never marks local files for deletion.
                foreach (string productFile in toverify)
                {
                    if (!remoteMatchingFiles.Contains(productFile))
                    {
                        // Same prefix-strip and slash conversion as the download targets, giving a
                        // full local path.
                        toDel.Add(ProductManager.productPath + "\\" + productFile.Replace("resource/maschere", "").Replace('/', '\\'));
                    }
                }


            }
            catch
            {
                ExceptionThrown = true;
            }

            return result;
        }

        /// <summary>
        /// Same algorithm as GetMaschereRemote for the clipart files under
        /// GraphicsManager.graphicsPath, skipping any path containing clipart.dat.
        /// </summary>
        public static Dictionary<string, string> GetClipArtRemote(out bool ExceptionThrown, out List<string> toDel)
        {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> toverify = GraphicsManager.GetGraphicsClipArtFiles("resource/clipart");
            List<string> remoteMatchingFiles = new List<string>();

            try
            {
                string data = wc.DownloadString(ChecksumClipArt);
                string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                data = null;

                foreach (var linea in linee)
                {
                    string[] v = linea.Split(new char[] { ';' });
                    if (v[0].Trim() != "")
                    {
                        if (v.Length > 1 && IsInsideFolder(GraphicsManager.graphicsPath, GraphicsManager.graphicsPath + "\\" + v[1].Replace("resource/clipart", "").Replace('/', '\\')))
                        {
                            if (!v[1].ToLower().Contains("clipart.dat"))
                            { 
                                if (!toverify.Contains(v[1].ToLower()))
                                {
                                    result.Add(RemoteUrl + v[1], GraphicsManager.graphicsPath + "\\" + v[1].Replace("resource/clipart", "").Replace('/', '\\'));
                                }
                                else
                                {
                                    if (v[0].Trim() != MD5File(GraphicsManager.graphicsPath + "\\" + v[1].ToLower().Replace("resource/clipart", "").Replace('/', '\\')))
                                    {
                                        result.Add(RemoteUrl + v[1], GraphicsManager.graphicsPath + "\\" + v[1].Replace("resource/clipart", "").Replace('/', '\\'));
                                    }
                                    remoteMatchingFiles.Add(v[1].ToLower());
                                }
                            }
                        }
                    }
                }

                foreach (string productFile in toverify)
                {
                    if (!remoteMatchingFiles.Contains(productFile))
                    {
                        toDel.Add(GraphicsManager.graphicsPath + "\\" + productFile.Replace("resource/clipart", "").Replace('/', '\\'));
                    }
                }
            }
            catch
            {
                ExceptionThrown = true;
            }

            return result;
        }

        /// <summary>
        /// Same algorithm as GetMaschereRemote for the templates under
        /// TemplateManager.graphicsPath, skipping any path containing templates.dat.
        /// </summary>
        public static Dictionary<string, string> GetTemplatesRemote(out bool ExceptionThrown, out List<string> toDel)
        {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> toverify = TemplateManager.GetGraphicsTemplateFiles("resource/templates");
            List<string> remoteMatchingFiles = new List<string>();

            try
            {
                string data = wc.DownloadString(ChecksumTemplates);
                string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                data = null;

                foreach (var linea in linee)
                {
                    string[] v = linea.Split(new char[] { ';' });
                    if (v[0].Trim() != "")
                    {
                        if (v.Length > 1 && IsInsideFolder(TemplateManager.graphicsPath, TemplateManager.graphicsPath + "\\" + v[1].Replace("resource/templates", "").Replace('/', '\\')))
                        {
                            if (!v[1].ToLower().Contains("templates.dat"))
                            {
                                if (!toverify.Contains(v[1].ToLower()))
                                {
                                    result.Add(RemoteUrl + v[1], TemplateManager.graphicsPath + "\\" + v[1].Replace("resource/templates", "").Replace('/', '\\'));
                                }
                                else
                                {
                                    if (v[0].Trim() != MD5File(TemplateManager.graphicsPath + "\\" + v[1].ToLower().Replace("resource/templates", "").Replace('/', '\\')))
                                    {
                                        result.Add(RemoteUrl + v[1], TemplateManager.graphicsPath + "\\" + v[1].Replace("resource/templates", "").Replace('/', '\\'));
                                    }
                                    remoteMatchingFiles.Add(v[1].ToLower());
                                }
                            }
                        }
                    }
                }

                foreach (string productFile in toverify)
                {
                    if (!remoteMatchingFiles.Contains(productFile))
                    {
                        toDel.Add(TemplateManager.graphicsPath + "\\" + productFile.Replace("resource/templates", "").Replace('/', '\\'));
                    }
                }
            }
            catch
            {
                ExceptionThrown = true;
            }

            return result;
        }

        /// <summary>
        /// Same algorithm as GetMaschereRemote for the opacity files under
        /// OpacityManager.graphicsPath, skipping any path containing opacity.dat.
        /// </summary>
        public static Dictionary<string, string> GetOpacityRemote(out bool ExceptionThrown, out List<string> toDel)
        {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> toverify = OpacityManager.GetGraphicsTemplateFiles("resource/opacity");
            List<string> remoteMatchingFiles = new List<string>();

            try
            {
                string data = wc.DownloadString(ChecksumOpacity);
                string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                data = null;

                foreach (var linea in linee)
                {
                    string[] v = linea.Split(new char[] { ';' });
                    if (v[0].Trim() != "")
                    {
                        if (v.Length > 1 && IsInsideFolder(OpacityManager.graphicsPath, OpacityManager.graphicsPath + "\\" + v[1].Replace("resource/opacity", "").Replace('/', '\\')))
                        {
                            if (!v[1].ToLower().Contains("opacity.dat"))
                            { 
                                if (!toverify.Contains(v[1].ToLower()))
                                {
                                    result.Add(RemoteUrl + v[1], OpacityManager.graphicsPath + "\\" + v[1].Replace("resource/opacity", "").Replace('/', '\\'));
                                }
                                else
                                {
                                    if (v[0].Trim() != MD5File(OpacityManager.graphicsPath + "\\" + v[1].ToLower().Replace("resource/opacity", "").Replace('/', '\\')))
                                    {
                                        result.Add(RemoteUrl + v[1], OpacityManager.graphicsPath + "\\" + v[1].Replace("resource/opacity", "").Replace('/', '\\'));
                                    }
                                    remoteMatchingFiles.Add(v[1].ToLower());
                                }
                            }
                        }
                    }
                }

                foreach (string productFile in toverify)
                {
                    if (!remoteMatchingFiles.Contains(productFile))
                    {
                        toDel.Add(OpacityManager.graphicsPath + "\\" + productFile.Replace("resource/opacity", "").Replace('/', '\\'));
                    }
                }
            }
            catch
            {
                ExceptionThrown = true;
            }

            return result;
        }

        /// <summary>
        /// Downloads an XML-serialized List&lt;SheetFormat&gt; and deserializes it. Any download or
        /// format error returns an empty list, never null.
        /// </summary>
        public static List<SheetFormat> GetRemoteSheetFormats()
        {
            List<SheetFormat> result = new List<SheetFormat>();
            try
            {
                var data = wc.DownloadData(RemoteSheetFormats);
                MemoryStream ms = new MemoryStream(data);
                System.Xml.Serialization.XmlSerializer reader = new System.Xml.Serialization.XmlSerializer(typeof(List<SheetFormat>));

                result = (List<SheetFormat>)reader.Deserialize(ms);
                ms.Close();
                ms.Dispose();
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Same algorithm as GetMaschereRemote for the colour profiles under
        /// PrinterManager.colorProfilesDir. The prefix to strip is held in basedir, and no file
        /// name is skipped.
        /// </summary>
        public static Dictionary<string, string> GetProfileProRemote(out bool ExceptionThrown, out List<string> toDel)
        {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> result = new Dictionary<string, string>();
            String basedir = "resource/profilepro";
            List<string> toverify = PrinterManager.GetProfileFiles(basedir);
            List<string> remoteMatchingFiles = new List<string>();

            try
            {
                string data = wc.DownloadString(ChecksumProfilePro);
                string[] linee = data.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                data = null;

                foreach (var linea in linee)
                {
                    string[] v = linea.Split(new char[] { ';' });
                    if (v[0].Trim() != "")
                    {
                        if (v.Length > 1 && IsInsideFolder(PrinterManager.colorProfilesDir, PrinterManager.colorProfilesDir + "\\" + v[1].Replace(basedir, "").Replace('/', '\\')))
                        {
                            if (!toverify.Contains(v[1].ToLower()))
                            {
                                result.Add(RemoteUrl + v[1], PrinterManager.colorProfilesDir + "\\" + v[1].Replace(basedir, "").Replace('/', '\\'));
                            }
                            else
                            {
                                if (v[0].Trim() != MD5File(PrinterManager.colorProfilesDir + "\\" + v[1].ToLower().Replace(basedir, "").Replace('/', '\\')))
                                {
                                    result.Add(RemoteUrl + v[1], PrinterManager.colorProfilesDir + "\\" + v[1].Replace(basedir, "").Replace('/', '\\'));
                                }
                                remoteMatchingFiles.Add(v[1].ToLower());
                            }
                        }
                    }
                }

                foreach (string productFile in toverify)
                {
                    if (!remoteMatchingFiles.Contains(productFile))
                    {
                        toDel.Add(PrinterManager.colorProfilesDir + "\\" + productFile.Replace(basedir, "").Replace('/', '\\'));
                    }
                }


            }
            catch
            {
                ExceptionThrown = true;
            }

            return result;
        }



        #endregion




        /// <summary>
        /// Creates the missing parent folder first, because DownloadFile needs the folder to exist.
        /// Returns false on any error. A local path with no parent makes GetDirectoryName return
        /// null, CreateDirectory then throws, and the result is false.
        /// </summary>
        public static bool downloadFile(string remote, string local)
        {
            bool result = true;
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(local)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                }
                wc.DownloadFile(remote, local);
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }





        /// <summary>
        /// True when wininet reports a connection state. An exception from loading or calling the
        /// function is caught and counts as offline.
        /// </summary>
        public static bool ConnectedToInternet()
        {
            bool stato = false;
            try
            {
                int desc;
                stato = InternetGetConnectedState(out desc, 0);
            }
            catch
            {
                stato = false;
            }

            return stato;
        }

    }





}
