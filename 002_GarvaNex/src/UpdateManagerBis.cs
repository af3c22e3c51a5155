/*
 * Works out which downloadable resource files (masks, clip art, templates and colour profiles)
 * must be fetched or removed, by comparing a remote checksum list with the local files. Each
 * Get...Remote method downloads lines of the form "md5;path" from its checksum URL and maps each
 * path into a local folder. It returns a map from remote URL to local path for files that are
 * missing or whose MD5 differs, plus a list of local files to delete. downloadFile then fetches
 * single entries. All requests share one static WebClient, and the base URL comes from Install.ini
 * in the program folder when that file sets one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Windows.Resources;
using System.Runtime.InteropServices;
using GarvaNex;
using System.Security.Cryptography;

namespace GarvaNex {
    public class UpdateManagerBis {
        /// <summary>
        /// Checksum lists and file downloads all go through this one static WebClient instance.
        /// </summary>
        static WebClient wc = new WebClient();

        /// <summary>
        /// These checksum URLs are built once, when the type is first used. A later change to
        /// Install.ini therefore affects download URLs built from RemoteUrlBis, but not these
        /// addresses.
        /// </summary>
        public static string ChecksumClipArt { get; } = RemoteUrlBis + "checksum4.php";

        public static string ChecksumTemplates { get; } = RemoteUrlBis + "checksum5.php";

        public static string ChecksumMaschere { get; } = RemoteUrlBis + "checksum.php";

        public static string ChecksumProfilePro { get; } = RemoteUrlBis + "checksumprofilepro.php";

        /// <summary>
        /// Win32 call that reports whether the machine has a connection; ConnectedToInternet
        /// discards the description flags.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        public static string RemoteUrlBis {
            get {
                // Read again on every access. This built-in base URL is replaced by the value of
                // any "remoteurlbis=" line in Install.ini. The key is matched case-insensitively,
                // the value is trimmed, and the last matching line wins.
                string remoteUrl = "https://www.updates.example/zalrorio/update/";
                if (File.Exists(updatePath + "Install.ini")) {
                    // A read error is ignored and leaves the value found so far in place.
                    try {
                        IEnumerable<string> settingsFile = File.ReadLines(updatePath + "Install.ini");
                        foreach (string s in settingsFile) {
                            if (s.Trim() != "") {
                                if (s.ToLower().StartsWith("remoteurlbis=")) {
                                    remoteUrl = s.Substring("remoteurlbis=".Length).Trim();
                                }
                            }
                        }
                    }
                    catch (Exception) {
                    }
                }
                return remoteUrl;
            }
        }

        /// <summary>
        /// Returns the hash as 32 lowercase hex characters. The Get...Remote methods compare it
        /// exactly with the trimmed manifest hash, so manifest hashes match only when written in
        /// lowercase. Throws if the file can't be opened.
        /// </summary>
        public static string MD5File(string filename) {
            using (var md5 = MD5.Create()) {
                using (var stream = File.OpenRead(filename)) {
                    byte[] hash = md5.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++) {
                        sb.Append(hash[i].ToString("X2"));
                    }
                    stream.Close();
                    return sb.ToString().ToLower();
                }
            }
        }

        public static string updatePath {
            get {
                // The program directory, where Install.ini is looked for.
                string dir = GarvaNex.App.programDir;
                return dir;
            }
        }

        /// <summary>
        /// True only when path resolves to a location under baseDir. The trailing backslash stops a
        /// sibling such as "C:\data2" from matching the base "C:\data". GetFullPath first collapses
        /// ".." segments, so an entry that climbs out of the folder is rejected. Any path error
        /// counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path) {
            try {
                string root = Path.GetFullPath(baseDir + "\\");
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) {
                return false;
            }
        }

        public static Dictionary<string, string> GetMaschereRemote(out bool ExceptionThrown, out List<string> toDel) {
            ExceptionThrown = false;
            toDel = new List<string>();
            // Remote URL to local target path; Add throws if the manifest lists the same path
            // twice.
            Dictionary<string, string> toDwn = new Dictionary<string, string>();
            List<string> localProfile = ProductManager.GetProductsFiles("resource/maschere");
            List<string> sameMD5s = new List<string>();
            // Any failure sets ExceptionThrown and returns whatever was gathered so far: a network
            // error, an unreadable local file or a duplicate path. toDel then stays empty, because
            // it is filled only after the loop.
            try {
                string productDat = wc.DownloadString(ChecksumMaschere);
                // Splits on CR, LF and HTML line breaks, so both plain-text and HTML lists parse;
                // empty pieces are dropped.
                string[] dwnList = productDat.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                productDat = null;
                foreach (string s in dwnList) {
                    string[] fl = s.Split(';');
                    // Lines with an empty hash field or no ';' are skipped.
                    if (fl[0].Trim() != "") {
                        if (fl.Length > 1) {
                            // The "resource/maschere" prefix is removed and slashes become
                            // backslashes, so "resource/maschere/x/y.png" maps to x\y.png under
                            // productPath. Entries that would land outside that folder are
                            // skipped.
                            if (!IsInsideFolder(ProductManager.productPath, ProductManager.productPath + "\\" + fl[1].Replace("resource/maschere", "").Replace('/', '\\'))) {
                                continue;
                            }
                            // The list's own maschere.dat entry is neither downloaded nor recorded
                            // as unchanged.
                            if (!fl[1].ToLower().Contains("maschere.dat")) {
                                // Membership in the local list is tested with the lowercased
                                // manifest path.
                                if (!localProfile.Contains(fl[1].ToLower())) {
                                    toDwn.Add(RemoteUrlBis + fl[1], ProductManager.productPath + "\\" + fl[1].Replace("resource/maschere", "").Replace('/', '\\'));
                                }
                                else {
                                    if (fl[0].Trim() != MD5File(ProductManager.productPath + "\\" + fl[1].ToLower().Replace("resource/maschere", "").Replace('/', '\\'))) {
                                        toDwn.Add(RemoteUrlBis + fl[1], ProductManager.productPath + "\\" + fl[1].Replace("resource/maschere", "").Replace('/', '\\'));
                                    }
                                    else {
                                        // Files whose hash matches are recorded; only these are
                                        // kept by the delete pass below.
                                        sameMD5s.Add(fl[1].ToLower());
                                    }
                                }
                            }
                        }
                    }
                }
                // Every local file not recorded as matching is queued for deletion. That includes
                // files absent from the manifest and changed files that were just queued for
                // download.
                foreach (string s in localProfile) {
                    if (!sameMD5s.Contains(s)) {
                        toDel.Add(ProductManager.productPath + "\\" + s.Replace("resource/maschere", "").Replace('/', '\\'));
                    }
                }
            }
            catch {
                ExceptionThrown = true;
            }
            return toDwn;
        }

        /// <summary>
        /// Same steps as GetMaschereRemote, applied to clip art: the "resource/clipart" prefix is
        /// mapped under GraphicsManager.graphicsPath, and clipart.dat is skipped.
        /// </summary>
        public static Dictionary<string, string> GetClipArtRemote(out bool ExceptionThrown, out List<string> toDel) {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> toDwn = new Dictionary<string, string>();
            List<string> localProfile = GraphicsManager.GetGraphicsClipArtFiles("resource/clipart");
            List<string> sameMD5s = new List<string>();
            try {
                string productDat = wc.DownloadString(ChecksumClipArt);
                string[] dwnList = productDat.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                productDat = null;
                foreach (string s in dwnList) {
                    string[] fl = s.Split(';');
                    if (fl[0].Trim() != "") {
                        if (fl.Length > 1) {
                            if (!IsInsideFolder(GraphicsManager.graphicsPath, GraphicsManager.graphicsPath + "\\" + fl[1].Replace("resource/clipart", "").Replace('/', '\\'))) {
                                continue;
                            }
                            if (!fl[1].ToLower().Contains("clipart.dat")) {
                                if (!localProfile.Contains(fl[1].ToLower())) {
                                    toDwn.Add(RemoteUrlBis + fl[1], GraphicsManager.graphicsPath + "\\" + fl[1].Replace("resource/clipart", "").Replace('/', '\\'));
                                }
                                else {
                                    if (fl[0].Trim() != MD5File(GraphicsManager.graphicsPath + "\\" + fl[1].ToLower().Replace("resource/clipart", "").Replace('/', '\\'))) {
                                        toDwn.Add(RemoteUrlBis + fl[1], GraphicsManager.graphicsPath + "\\" + fl[1].Replace("resource/clipart", "").Replace('/', '\\'));
                                    }
                                    else {
                                        sameMD5s.Add(fl[1].ToLower());
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (string s in localProfile) {
                    if (!sameMD5s.Contains(s)) {
                        toDel.Add(GraphicsManager.graphicsPath + "\\" + s.Replace("resource/clipart", "").Replace('/', '\\'));
                    }
                }
            }
            catch {
                ExceptionThrown = true;
            }
            return toDwn;
        }

        /// <summary>
        /// Same steps as GetMaschereRemote, applied to templates: the "resource/templates" prefix
        /// is mapped under TemplateManager.graphicsPath, and templates.dat is skipped.
        /// </summary>
        public static Dictionary<string, string> GetTemplatesRemote(out bool ExceptionThrown, out List<string> toDel) {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> toDwn = new Dictionary<string, string>();
            List<string> localProfile = TemplateManager.GetGraphicsTemplateFiles("resource/templates");
            List<string> sameMD5s = new List<string>();
            try {
                string productDat = wc.DownloadString(ChecksumTemplates);
                string[] dwnList = productDat.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                productDat = null;
                foreach (string s in dwnList) {
                    string[] fl = s.Split(';');
                    if (fl[0].Trim() != "") {
                        if (fl.Length > 1) {
                            if (!IsInsideFolder(TemplateManager.graphicsPath, TemplateManager.graphicsPath + "\\" + fl[1].Replace("resource/templates", "").Replace('/', '\\'))) {
                                continue;
                            }
                            if (!fl[1].ToLower().Contains("templates.dat")) {
                                if (!localProfile.Contains(fl[1].ToLower())) {
                                    toDwn.Add(RemoteUrlBis + fl[1], TemplateManager.graphicsPath + "\\" + fl[1].Replace("resource/templates", "").Replace('/', '\\'));
                                }
                                else {
                                    if (fl[0].Trim() != MD5File(TemplateManager.graphicsPath + "\\" + fl[1].ToLower().Replace("resource/templates", "").Replace('/', '\\'))) {
                                        toDwn.Add(RemoteUrlBis + fl[1], TemplateManager.graphicsPath + "\\" + fl[1].Replace("resource/templates", "").Replace('/', '\\'));
                                    }
                                    else {
                                        sameMD5s.Add(fl[1].ToLower());
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (string s in localProfile) {
                    if (!sameMD5s.Contains(s)) {
                        toDel.Add(TemplateManager.graphicsPath + "\\" + s.Replace("resource/templates", "").Replace('/', '\\'));
                    }
                }
            }
            catch {
                ExceptionThrown = true;
            }
            return toDwn;
        }

        /// <summary>
        /// Same steps as GetMaschereRemote, applied to colour profiles under
        /// PrinterManager.colorProfilesDir. Unlike the other three methods, no list file is
        /// excluded, so every manifest entry can be downloaded or kept.
        /// </summary>
        public static Dictionary<string, string> GetProfileProRemote(out bool ExceptionThrown, out List<string> toDel) {
            ExceptionThrown = false;
            toDel = new List<string>();
            Dictionary<string, string> toDwn = new Dictionary<string, string>();
            // The prefix stripped from both manifest and local paths when mapping them into
            // colorProfilesDir.
            string toDel_ = "resource/profilepro";
            List<string> localProfilePro = PrinterManager.GetProfileFiles(toDel_);
            List<string> sameMD5s = new List<string>();
            try {
                string productDat = wc.DownloadString(ChecksumProfilePro);
                string[] dwnList = productDat.Split(new string[] { "\r", "\n", "<br />", "<br/>" }, StringSplitOptions.RemoveEmptyEntries);
                productDat = null;
                foreach (string s in dwnList) {
                    string[] fl = s.Split(';');
                    if (fl[0].Trim() != "") {
                        if (fl.Length > 1) {
                            if (!IsInsideFolder(PrinterManager.colorProfilesDir, PrinterManager.colorProfilesDir + "\\" + fl[1].Replace(toDel_, "").Replace('/', '\\'))) {
                                continue;
                            }
                            if (!localProfilePro.Contains(fl[1].ToLower())) {

                                toDwn.Add(RemoteUrlBis + fl[1], PrinterManager.colorProfilesDir + "\\" + fl[1].Replace(toDel_, "").Replace('/', '\\'));
                            }
                            else {
                                if (fl[0].Trim() != MD5File(PrinterManager.colorProfilesDir + "\\" + fl[1].ToLower().Replace(toDel_, "").Replace('/', '\\'))) {
                                    toDwn.Add(RemoteUrlBis + fl[1], PrinterManager.colorProfilesDir + "\\" + fl[1].Replace(toDel_, "").Replace('/', '\\'));
                                }
                                else {
                                    sameMD5s.Add(fl[1].ToLower());
                                }
                            }
                        }
                    }
                }
                foreach (string s in localProfilePro) {
                    if (!sameMD5s.Contains(s)) {
                        toDel.Add(PrinterManager.colorProfilesDir + "\\" + s.Replace(toDel_, "").Replace('/', '\\'));
                    }
                }
            }
            catch {
                ExceptionThrown = true;
            }
            return toDwn;
        }

        /// <summary>
        /// Creates the target folder when needed. Any failure, whether from the network or the
        /// disk, returns false instead of throwing.
        /// </summary>
        public static bool downloadFile(string remote, string local) {
            bool ok = true;
            try {
                if (!Directory.Exists(Path.GetDirectoryName(local))) {
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                }
                wc.DownloadFile(remote, local);
            }
            catch (Exception) {
                ok = false;
            }
            return ok;
        }

        public static bool ConnectedToInternet() {
            // Also false when the wininet call itself throws.
            bool ReturnValue = false;
            try {
                int Desc;
                ReturnValue = InternetGetConnectedState(out Desc, 0);
            }
            catch {
                ReturnValue = false;
            }
            return ReturnValue;
        }
    }
}
