/*
 * Polls a web shop for orders on a background worker and saves each new order's files into a
 * time-stamped folder under the hot folder path. The worker loop reads the static hotfolder1
 * settings on every pass and sleeps checkEveryMinutes between polls. Each poll loads finished
 * order IDs from an XML file in CodaManager.ripDir and downloads the orders that file lacks. When
 * at least one order completed, it writes the list back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using Bukimedia.PrestaSharp.Factories;
using Bukimedia.PrestaSharp.Entities;
using MelraRen.BookEditor.Controls;

namespace GarvaNex
{
    public class HotfolderManager
    {


        public HotfolderManager()
        {
        }
        public static HotFolderSet hotfolder1 = new HotFolderSet();
        /// <summary>
        /// Cancellation support lets CancelAsync set CancellationPending, which the polling loop
        /// checks.
        /// </summary>
        private static BackgroundWorker bwHotfolder1 = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        public static void TryStartHotfolder()
        {
            if (hotfolder1.enable)
            {

                if (!bwHotfolder1.IsBusy)
                {
                    bwHotfolder1.DoWork += new DoWorkEventHandler(BwHotfolder1_DoWork);
                    bwHotfolder1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BwHotfolder1_RunWorkerCompleted);
                    bwHotfolder1.ProgressChanged += new ProgressChangedEventHandler(BwHotfolder1_ProgressChanged);
                }

                // RunWorkerAsync throws while the worker is busy, so a second start during polling
                // does nothing.
                if (!bwHotfolder1.IsBusy) bwHotfolder1.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Acts only while enable is true and only requests cancellation; a sleep already running
        /// ends before the loop exits.
        /// </summary>
        public static void TryStopHotfolder()
        {
            if (hotfolder1.enable)
            {
                if (bwHotfolder1.IsBusy) bwHotfolder1.CancelAsync();
            }
        }

        private static void BwHotfolder1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        private static void BwHotfolder1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private static void BwHotfolder1_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!bwHotfolder1.CancellationPending)
            {
                if (hotfolder1.enable && hotfolder1.website && hotfolder1.websiteType == "ZenroVo")
                {
                    ZenroVoDownloadOrders(hotfolder1);
                }

                // Minutes become milliseconds, e.g. 5 gives 300000 ms; checking first lets a stop
                // requested mid-poll end the loop without sleeping.
                if (!bwHotfolder1.CancellationPending) Thread.Sleep(hotfolder1.checkEveryMinutes * 60 * 1000);
            }
        }

        private static void ZenroVoDownloadOrders(HotFolderSet current)
        {
            WebClient client = new WebClient();
            bool saveArchive = false;

            XmlSerializer serializer = new XmlSerializer(typeof(DownloadedOrders));
            DownloadedOrders downloadedIDs = new DownloadedOrders();
            try
            {
                try
                {
                    // If an existing archive cannot be read, the poll returns here instead of
                    // treating every order as new.
                    if (File.Exists(CodaManager.ripDir + "\\zenrovo.localdb.dat"))
                    {
                        using (FileStream fs = new FileStream(CodaManager.ripDir + "\\zenrovo.localdb.dat", FileMode.Open))
                            downloadedIDs = (DownloadedOrders)serializer.Deserialize(fs);
                    }
                }
                catch { return; }

                // One folder per poll, named by local time to the second and shared by every order
                // fetched in this pass.
                string path = current.path + "\\" + DateTime.Now.ToString("yyyy_MM_dd__HH_mm_ss");
                OrderFactory orderFactory = new OrderFactory("https://www.zenrovo.example/" + current.encryptedPassword + "/api", current.encryptedUser, "");
                var filter = new Dictionary<string, string>(); // empty filter, optional
                // get all orders
                foreach (order o in orderFactory.GetByFilter(filter, "date_add_ASC", "1000"))
                {
                    string ref_ = o.reference;
                    // The archive key joins id and reference, e.g. id 42 with reference ABC gives
                    // 42_ABC, while that order's files get the prefix ABC_.
                    string OrderID = "" + o.id + "_" + o.reference;
                    if (!downloadedIDs.Items.Contains(OrderID))
                    {
                        string Prefix = ref_ + "_";
                        string eachFile = client.DownloadString("https://www.zenrovo.example/downloadOrder.php?order_reference=" + OrderID);
                        // The response lists one remote file per line; blank lines are dropped, so
                        // n counts only real entries.
                        var files = eachFile.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        bool allMaskExported = false;
                        int i = 0;
                        int n = files.Length;
                        foreach (string f in files)
                        {
                            try
                            {
                                // GetFileName drops any directory part of the listed name, and
                                // IsInsideFolder then checks that the joined target still resolves
                                // inside path before anything is written.
                                string fileName = Path.GetFileName(f);
                                string target = path + "\\" + Prefix + fileName;
                                if (!IsInsideFolder(path, target))
                                {
                                    throw new IOException("Download target is outside the order folder: " + target);
                                }

                                if (!Directory.Exists(path)) // IMPORTANT: this way we create a subdir only when at least one file is ready for download
                                {
                                    Directory.CreateDirectory(path);
                                }

                                client.DownloadFile("https://www.zenrovo.example/downloadOrder.php?order_file=" + f, target);
                                i++;

                                // make thumbnail
                                try
                                {
                                    // Source and target are the same file, so the image is
                                    // resampled in place; a failure here is ignored and the file
                                    // still counts as downloaded.
                                    string p = path + "\\" + Prefix + fileName;
                                    ImagingWrapper.Utility.Resample(p, p, 200, true, true);
                                }
                                catch
                                {
                                }

                            }
                            catch
                            {
                                allMaskExported = false;
                            }
                        }
                        // An order is archived only when every listed file downloaded, so one
                        // failure makes the next poll fetch the whole order again into a new
                        // folder. An empty list gives i == n == 0, so such an order is archived at
                        // once.
                        if (i == n) allMaskExported = true;
                        if (allMaskExported)
                        {
                            downloadedIDs.Items.Add(OrderID);
                            saveArchive = true;
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
            // Runs even after the outer catch, so orders completed before a failure are still
            // saved; FileMode.Create overwrites the old archive.
            if (saveArchive)
            {
                FileStream fs = new FileStream(CodaManager.ripDir + "\\zenrovo.localdb.dat", FileMode.Create);
                serializer.Serialize(fs, downloadedIDs);
                fs.Close();
                fs.Dispose();
            }
            serializer = null;

            GC.Collect();
        }

        private static bool IsInsideFolder(string folder, string file)
        {
            // The trailing separator keeps sibling folders from matching: for C:\out the base is
            // C:\out\, so C:\out\ABC_a.jpg passes and C:\outside\a.jpg fails, ignoring case.
            string baseFull = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(file);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// path is the parent folder under which each poll creates its time-stamped order folder.
    /// </summary>
    [Serializable]
    public class HotFolderSet
    {
        public string path { get; set; } = "";
        public bool enable { get; set; } = false;

        public bool website { get; set; } = false;
        public string websiteType { get; set; } = "";
        public string encryptedUser { get; set; } = "";
        public string encryptedPassword { get; set; } = "";
        public int checkEveryMinutes { get; set; } = 1;
    }
    /// <summary>
    /// Stores finished order keys in id_reference form; Contains scans the whole list.
    /// </summary>
    [Serializable]
    public class DownloadedOrders
    {
        public List<String> Items { get; set; } = new List<String>();
    }
}
