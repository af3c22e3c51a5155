/*
 * Manages photo printing for print queues (CodaStampa) and the ICC colour profiles and printer
 * details it needs. Four static background workers each bind to one queue and run WorkerProcedure
 * for it. That procedure first processes ("RIP") every job into a temporary image: copy, optional
 * mirror, rotation and profile conversion. It then groups the processed jobs by PageNumber and
 * prints one page per group through System.Drawing.Printing. InitWorkerThreads must run before
 * FitQueue, because it supplies the dispatcher and wires the event handlers. Profile helpers share
 * one folder tree under colorProfilesDir (a folder per driver plus Imported\driver), and
 * PrinterInfo caches WMI printer properties in the static Infos map.
 */
using MelraRen.BookEditor.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Automation;

using System.Xml.Serialization;
using GarvaNex.ImagingWrapper;

namespace GarvaNex
{
    public static class PrinterManager
    {
        /// <summary>
        /// Set by InitWorkerThreads. Every status update from a worker goes through
        /// UIDispatcher?.Invoke, so while it is null those updates are skipped and the work still
        /// runs.
        /// </summary>
        public static Dispatcher UIDispatcher { get; set; }
        // background worker per stampe
        static WorkerThread WorkerThread1 = new WorkerThread()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
        /// <summary>
        /// The four workers are configured identically. Each runs WorkerProcedure on whatever queue
        /// is in its coda, so at most four queues are processed at once.
        /// </summary>
        static WorkerThread WorkerThread2 = new WorkerThread()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
        static WorkerThread WorkerThread3= new WorkerThread()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
        static WorkerThread WorkerThread4= new WorkerThread()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

        /// <summary>
        /// Creates the folder on every read if it is missing, so callers can enumerate it straight
        /// away. The path is built by plain concatenation, so App.programDir must end with a
        /// separator for the folder to land inside it.
        /// </summary>
        public static string colorProfilesDir
        {
            get
            {
                if (!Directory.Exists(App.programDir + "ColorProfiles"))
                    Directory.CreateDirectory(App.programDir + "ColorProfiles");
                return App.programDir + "ColorProfiles";
                
            }
        }

        /// <summary>
        /// Draws the text twice at the same point, rotated 30 degrees about the centre of the given
        /// rectangle: first translucent black, then translucent white (alpha 95). The font size is
        /// integer division of width by text length, e.g. width 1000 and 12 characters give 83. An
        /// empty string throws DivideByZeroException.
        /// </summary>
        public static void GetWatermarkGDIPlus(System.Drawing.Graphics grPhoto,string Copyright,string fontName, int imageWidth, int imageHeight, int startX,int startY)
        {
            float fontSize = imageWidth / Copyright.Length;
            System.Drawing.Font crFont = new System.Drawing.Font(fontName, fontSize, System.Drawing.FontStyle.Bold);
            System.Drawing.SizeF crSize;
            crSize = grPhoto.MeasureString(Copyright, crFont);

            StringFormat sf = new StringFormat();

            SolidBrush bs = new SolidBrush(System.Drawing.Color.FromArgb(95, 0, 0, 0));
            // Offsetting by minus half the measured size puts the centre of the text on the origin
            // that the next two transforms move and rotate.
            PointF p2 = new PointF(-crSize.Width / 2, -crSize.Height / 2);
            grPhoto.TranslateTransform(startX + imageWidth / 2, startY + imageHeight / 2);
            grPhoto.RotateTransform(30);
            grPhoto.DrawString(Copyright, crFont, bs, p2, sf);
            SolidBrush br = new SolidBrush(System.Drawing.Color.FromArgb(95, 255, 255, 255));
            grPhoto.DrawString(Copyright, crFont, br, p2, sf);
        
            // Clears the translation and rotation so later drawing on the same Graphics (the next
            // job on the page) is not rotated.
            grPhoto.ResetTransform();
            grPhoto.TranslateTransform(0,0);

        }



        /// <summary>
        /// Returns the paper names the driver reports for this printer. Any exception, such as an
        /// unknown printer name, is swallowed, and the names gathered so far are returned, possibly
        /// none.
        /// </summary>
        public static List<string> GetPaperSizes(string printer_name)
        {

            List<string> ret = new List<string>();
            PrintDocument pd = new PrintDocument();
            try
            {
                pd.PrinterSettings.PrinterName = printer_name;
                foreach (PaperSize t in pd.PrinterSettings.PaperSizes)
                {
                    ret.Add(t.PaperName);
                }

                pd.Dispose();
                pd = null;
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Each resolution is written as X and Y joined by "x", e.g. 600 and 1200 give "600x1200".
        /// Errors are swallowed as in GetPaperSizes.
        /// </summary>
        public static List<string> GetResolutions(string printer_name)
        {
            List<string> ret = new List<string>();

            PrintDocument pd = new PrintDocument();
            try
            {
                pd.PrinterSettings.PrinterName = printer_name;
                foreach (PrinterResolution t in pd.PrinterSettings.PrinterResolutions)
                {
                    ret.Add(t.X+"x"+t.Y);
                }

                pd.Dispose();
                pd = null;
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Scans only the direct subfolders of the profile root, and only their top-level *.icc
        /// files. Files under Imported\driver are two levels down and are not listed. The whole
        /// path is lowercased, the lowercased root is replaced by replace_prefix, and backslashes
        /// become slashes: root C:\App\ColorProfiles, file DrvA\Glossy.icc and prefix "/p" give
        /// "/p/drva/glossy.icc".
        /// </summary>
        public static List<string> GetProfileFiles(string replace_prefix = "")
        {
            List<string> ret = new List<string>();
            string[] folders = Directory.GetDirectories(PrinterManager.colorProfilesDir);
            foreach (string f in folders)
            {
                string[] icms = Directory.GetFiles(f, "*.icc");
                foreach (string i in icms)
                {
                    ret.Add(i.ToLower().Replace(PrinterManager.colorProfilesDir.ToLower(), replace_prefix).Replace('\\', '/'));
                }
            }

            return ret;
        }

        /// <summary>
        /// Lists only the Imported\driverName folder, as names without extension unless fullPath is
        /// true. If the folder is missing it is created and the list is empty.
        /// </summary>
        public static List<string> LoadColorProfiles(string driverName, bool fullPath = false)
        {

            List<string> profiles = new List<string>();
            if (Directory.Exists(colorProfilesDir + "\\Imported\\" + driverName))
            {
                foreach (string file in Directory.GetFiles(colorProfilesDir + "\\Imported\\" + driverName, "*.icc"))
                {
                    profiles.Add((fullPath== false ? Path.GetFileNameWithoutExtension(file): file));
                }
            
            }
            else
            {
                Directory.CreateDirectory(colorProfilesDir + "\\Imported\\" + driverName);
            }

            return profiles;
        }

        /// <summary>
        /// Copies with overwrite on, so a file of the same name replaces the earlier import. Copy
        /// failures are ignored, so the caller cannot tell whether the import happened.
        /// </summary>
        public static void AddToImportedProfiles(string profilepath, string driverName)
        {
            if (!Directory.Exists(colorProfilesDir + "\\Imported\\" + driverName))
            {
                Directory.CreateDirectory(colorProfilesDir + "\\Imported\\" + driverName);
            }
            try
            {
                File.Copy(profilepath, colorProfilesDir + "\\Imported\\" + driverName + "\\" + Path.GetFileName(profilepath),true);
            }
            catch { }
        }
        /// <summary>
        /// Takes a name without extension, as LoadColorProfiles returns with fullPath false, and
        /// appends ".icc". Delete failures are ignored.
        /// </summary>
        public static void RemoveFromImportedProfiles(string profilename, string driverName)
        {
            if (!Directory.Exists(colorProfilesDir + "\\Imported\\" + driverName))
            {
                Directory.CreateDirectory(colorProfilesDir + "\\Imported\\" + driverName);
            }
            try
            {
                File.Delete(colorProfilesDir + "\\Imported\\" + driverName + "\\" + profilename + ".icc");
            }
            catch { }
        }

        /// <summary>
        /// Lists the driver's own folder first, then Imported\driverName, creating either folder if
        /// it is missing. Duplicates are not removed, so a name present in both appears twice.
        /// WorkerProcedure then uses the Imported copy.
        /// </summary>
        public static List<string> GetAllColorProfiles(string driverName, bool fullPath = false)
        {

            List<string> profiles = new List<string>();
            if (Directory.Exists(colorProfilesDir + "\\" + driverName))
            {
                foreach (string file in Directory.GetFiles(colorProfilesDir + "\\" + driverName, "*.icc"))
                {
                    profiles.Add((fullPath == false ? Path.GetFileNameWithoutExtension(file) : file));
                }

            }
            else
            {
                Directory.CreateDirectory(colorProfilesDir + "\\" + driverName);
            }

            if (Directory.Exists(colorProfilesDir + "\\Imported\\" + driverName))
            {
                foreach (string file in Directory.GetFiles(colorProfilesDir + "\\Imported\\" + driverName, "*.icc"))
                {
                    profiles.Add((fullPath == false ? Path.GetFileNameWithoutExtension(file) : file));
                }

            }
            else
            {
                Directory.CreateDirectory(colorProfilesDir + "\\Imported\\" + driverName);
            }

            return profiles;
        }

        /// <summary>
        /// Returns the same first half as GetAllColorProfiles: only the driver's own folder,
        /// created if missing.
        /// </summary>
        public static List<string> GetSuggestedColorProfiles(string driverName, bool fullPath = false)
        {

            List<string> profiles = new List<string>();
            if (Directory.Exists(colorProfilesDir + "\\" + driverName))
            {
                foreach (string file in Directory.GetFiles(colorProfilesDir + "\\" + driverName, "*.icc"))
                {
                    profiles.Add((fullPath == false ? Path.GetFileNameWithoutExtension(file) : file));
                }

            }
            else
            {
                Directory.CreateDirectory(colorProfilesDir + "\\" + driverName);
            }

            return profiles;
        }

        /// <summary>
        /// Cache of property dictionaries keyed by printer name, shared by every caller and never
        /// cleared here. Each value is the dictionary object a caller passed in on the first
        /// lookup.
        /// </summary>
        static Dictionary<string, object> Infos = new Dictionary<string, object>();

        /// <summary>
        /// On a cache hit the caller's reference is replaced by the cached dictionary. Otherwise
        /// properties of every Win32_Printer whose name ends with printerName are added to the
        /// caller's dictionary, which must not be null. A duplicate key or a non-string value makes
        /// Add throw; that is caught per property, so the first printer's value wins and non-string
        /// properties are dropped. The result is cached even when nothing matched, but not after a
        /// ManagementException.
        /// </summary>
        public static void PrinterInfo(string printerName, ref Dictionary<string, string> printerInfo)
        {
            if (Infos.ContainsKey(printerName))
            {
                printerInfo = (Dictionary<string,string>)Infos[printerName];
            }
            else
            {
                // Escapes backslashes and single quotes for the WQL string literal, e.g. \\srv\HP
                // becomes \\\\srv\\HP.
                string escapedName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                string q = string.Format("SELECT * from Win32_Printer WHERE Name LIKE '%{0}'", escapedName);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(q))
                {
                    using (ManagementObjectCollection coll = searcher.Get())
                    {

                        try
                        {

                            foreach (ManagementObject printer in coll)
                            {

                                foreach (PropertyData property in printer.Properties)
                                {
                                    try
                                    {
                                        printerInfo.Add(property.Name, (string)property.Value);
                                    }
                                    catch { }
                                }
                            }
                            Infos.Add(printerName, printerInfo);
                        }
                        catch (ManagementException )
                        {

                        }
                    }
                }
            }

        }
        /// <summary>
        /// Handlers are added, not replaced, so a second call would make each worker run every
        /// handler twice per event.
        /// </summary>
        public static void InitWorkerThreads(Dispatcher d)
        {
            UIDispatcher = d;

            WorkerThread1.DoWork += new DoWorkEventHandler(WorkerProcedure);
            WorkerThread2.DoWork += new DoWorkEventHandler(WorkerProcedure);
            WorkerThread3.DoWork += new DoWorkEventHandler(WorkerProcedure);
            WorkerThread4.DoWork += new DoWorkEventHandler(WorkerProcedure);
            
            WorkerThread1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkCompleted);
            WorkerThread2.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkCompleted);
            WorkerThread3.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkCompleted);
            WorkerThread4.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkCompleted);
            
            WorkerThread1.ProgressChanged += new ProgressChangedEventHandler(WorkProgressChanged);
            WorkerThread2.ProgressChanged += new ProgressChangedEventHandler(WorkProgressChanged);
            WorkerThread3.ProgressChanged += new ProgressChangedEventHandler(WorkProgressChanged);
            WorkerThread4.ProgressChanged += new ProgressChangedEventHandler(WorkProgressChanged);
        }

      
        /// <summary>
        /// Looks first for the worker already bound to c; if more than one matches, the last in
        /// order 1 to 4 wins. Otherwise it takes the highest-numbered idle worker, because later
        /// checks overwrite earlier ones: with workers 1 and 3 idle, worker 3 is chosen. An idle
        /// worker still bound to a finished queue can be rebound. With none bound and all busy, the
        /// request is dropped silently.
        /// </summary>
        public static void FitQueue( CodaStampa c)
        {
            WorkerThread t = null;
            if (WorkerThread1.coda == c)
                t = WorkerThread1;
            if (WorkerThread2.coda == c)
                t = WorkerThread2;
            if (WorkerThread3.coda == c)
                t = WorkerThread3;
            if (WorkerThread4.coda == c)
                t = WorkerThread4;
            //in caso non si sia trovata nessuna coda con questo rif,bisogna stabilire una coda
            ///per questa coda. La prima libera
            if (t == null)
            {
                if (WorkerThread1.IsBusy == false)
                    t = WorkerThread1;
                if (WorkerThread2.IsBusy == false)
                    t = WorkerThread2;
                if (WorkerThread3.IsBusy == false)
                    t = WorkerThread3;
                if (WorkerThread4.IsBusy == false)
                    t = WorkerThread4;
            }

            //a questo punto se t==null allora non è stato possibile trovare alcun thread libero..pertanto ignoro 
            if (t != null)
            {
                t.coda = c;
                // A worker already running this queue only gets its coda set again; jobs added
                // meanwhile are picked up by its own loops, or by the new run it starts on completing.
                if (t.IsBusy == false)
                    t.RunWorkerAsync();
            }

            ///de facto il thread rimane associato alla coda anche a stampa completata..non è un problema,
            ///la coda per essere riconosciuta deve puntare al thread ma i bgworker non realizzano oggetti propri..
            /// ma si configurano in base a quelli parametrici
            
        }
        //questa funzione viene chiamata quando l'utente vuole annullare una stampa
        //forza l'arresto del thread dove sta lavorando
        public static void StopQueue(CodaStampa c)
        {
            // Only requests cancellation. WorkerProcedure checks between image steps, so the
            // current step finishes first, and a queue with no bound worker is left alone.
            WorkerThread t = null;
            if (WorkerThread1.coda == c)
                t = WorkerThread1;
            if (WorkerThread2.coda == c)
                t = WorkerThread2;
            if (WorkerThread3.coda == c)
                t = WorkerThread3;
            if (WorkerThread4.coda == c)
                t = WorkerThread4;
            if (t != null)
            {
                t.CancelAsync();
            }
        }

        /// <summary>
        /// Raised by ReportProgress in the RIP loop. The percentage is processed jobs over jobs at
        /// run start, and it is written to StatoLavoro directly, not through UIDispatcher.
        /// </summary>
        private static void WorkProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CodaStampa cod = (sender as WorkerThread).coda;
            if (cod != null)
            {
                    cod.StatoLavoro = "RIP " + e.ProgressPercentage + "%";
            }
        }

        private static void WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Jobs added while the run was past its loops start a new run
            WorkerThread w = sender as WorkerThread;
            // The order of the checks matters: reading Result throws when Error is set or the run
            // was cancelled. Result is set only when WorkerProcedure reaches the end of its try
            // block, so runs with no queue or with a caught exception are not restarted and w.coda
            // is never read as null.
            if (e.Error == null && !e.Cancelled && e.Result != null && w.coda.Lavori.Any(lav => !lav.ProcessedSuccess || !lav.InPrintQueue))
                w.RunWorkerAsync();
        }

        /// <summary>
        /// Worker Thread per gestire la stampa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void WorkerProcedure(object sender, DoWorkEventArgs e)
        {
            // Runs two phases on the bound queue: RIP each unprocessed job into a temp file, then
            // print all processed, unqueued jobs grouped by page. Exceptions are caught and shown
            // on the queue rather than failing the worker.
            WorkerThread cur = (sender as WorkerThread);
            CodaStampa cod = cur.coda;
            bool UseWatermark = false;
            // The watermark decision is made once per run, and only when the licence is not fully
            // activated and its print limiter asks for a watermark.
            if (LicenseManager.NotFullyActivated())
            {
                LicenseManager.PrintLimits PL = LicenseManager.GetPrintLimiter();

                UseWatermark = PL.UseWatermark;
            }
            if (cod != null && cur.CancellationPending == false)
            {
                int dpiApproximation = 200;
                int pixelPerCM = (int)(dpiApproximation / 2.54);
                
                // Taken at run start. Progress is processed jobs over this count, e.g. 3 of 4
                // reports 75.
                int totalJobs = cod.Lavori.Count;
                try
                {
                    //prima di tutto procedo a preparare ed effettuare rip su tutti i jobs fino a completamento
                    while (cod.Lavori.Where<Lavoro>(lav => !lav.ProcessedSuccess).Count() != 0 && cur.CancellationPending == false)
                    {
                        // Each pass takes the first unprocessed job in list order, so jobs added
                        // during the run are handled in the same loop.
                        Lavoro job = cod.Lavori.Where<Lavoro>(lav => !lav.ProcessedSuccess).ToList()[0];
                        // Invoke blocks the worker until the UI thread has applied the status.
                        UIDispatcher?.Invoke(() =>
                        {
                            cod.StatoLavoro = "RIP " + job.jobName;
                            job.ShortStatus = "[RIP]";
                            job.ShortStatusColor = "Blue";
                        });
                        //determino il profilo da utilizzare
                        string printername = cod.StampanteAssociata;
                        string colorprofiletouse = "";
                        
                        // ProfiloColore is a name without extension. The driver folder is tried
                        // first, and an Imported file of the same name overrides it. If neither
                        // exists the string stays empty and no conversion happens.
                        if (job.applicaProfilo) {

                            if (File.Exists(PrinterManager.colorProfilesDir + "\\" + cod.Driver + "\\" + cod.ProfiloColore + ".icc"))
                                colorprofiletouse = PrinterManager.colorProfilesDir + "\\" + cod.Driver + "\\" + cod.ProfiloColore + ".icc";
                            if(File.Exists(PrinterManager.colorProfilesDir + "\\Imported\\" + cod.Driver + "\\" + cod.ProfiloColore + ".icc"))
                                colorprofiletouse = PrinterManager.colorProfilesDir + "\\Imported\\" + cod.Driver + "\\" + cod.ProfiloColore + ".icc";

                        }

                        // A break before ProcessedSuccess is set leaves the job unprocessed, so a
                        // later run redoes it from a fresh copy of the source.
                        if (cur.CancellationPending == true)
                        {
                            break;
                        }
                        //elaborazioni bitmap 
                        if (!Directory.Exists(CodaManager.ripDir + "\\Temp"))
                        {
                            Directory.CreateDirectory(CodaManager.ripDir + "\\Temp");
                        }
                        // Each job gets its own GUID-named copy, so the source file is never
                        // altered. Mirror, rotation and profile steps all rewrite this one file in
                        // place, in that order.
                        string outputFileName = CodaManager.ripDir + "\\Temp\\" + System.Guid.NewGuid().ToString()+ "_RIP.JPG";
                        File.Copy(job.sourceFile, outputFileName, true );

                        //aggiunta 20150609 filtro speculare
                        if (cod.StampaSpeculare)
                        {
                            GarvaNex.ImagingWrapper.Utility.SpecularImage(outputFileName,outputFileName,true);
                        }
                       
                        //ruoto se necessario
                        if (cur.CancellationPending == true)
                        {
                            break;
                        }
                        if (job.rotationAngle != 0) {

                            GarvaNex.ImagingWrapper.Utility.RotateImage(outputFileName, outputFileName, job.rotationAngle, true);
                        }
                        if (cur.CancellationPending == true)
                        {
                            break;
                        }
                        //applico profilo se necessarioo
                        if (colorprofiletouse != "")
                        {
                            GarvaNex.ImagingWrapper.Utility.ConvertProfile(outputFileName, outputFileName, colorprofiletouse, true);
                        }
                        if (cur.CancellationPending == true)
                        {
                            break;
                        }
                        // The job is marked processed even if the file is gone, in which case
                        // montageFile keeps its earlier value.
                        if ( File.Exists(outputFileName)) job.montageFile = outputFileName;
                        job.ProcessedSuccess = true;
                        // E.g. 2 jobs processed of 4 at start gives Math.Round(50.0) = 50.
                        cur.ReportProgress((int)Math.Round((double)cod.Lavori.Count(lav => lav.ProcessedSuccess) / (double)totalJobs * 100, 0));
                        UIDispatcher?.Invoke(() =>
                        {
                            job.ShortStatus = "[RIP OK]";
                            job.ShortStatusColor = "Black";
                        });
                    }
                    //***************************************
                    //procedo con la messa in coda di stampa
                    //***************************************

                    //aggiunta 20150609 per funzionalità di economizzazione
                    List< List<Lavoro>  > listaPagine = new List< List<Lavoro> >();
                    // One list per page index up to the highest PageNumber plus one. Page numbers
                    // 0 and 2 give three lists, and the empty middle one still comes out as a
                    // blank page.
                    int maxPagine = 0;
                    //in base al numero max di pagine che devo caricare, genero una pagina vuota corrispondente
                    foreach (Lavoro l in cod.Lavori.Where<Lavoro>(lav=>lav.ProcessedSuccess ==true && lav.InPrintQueue == false))
                    {
                        if (l.PageNumber+1 > maxPagine)
                        {
                            maxPagine = l.PageNumber +1;
                        }
                    }
                    for (int i = 1; i <= maxPagine; i++)
                    {
                        listaPagine.Add(new List<Lavoro>());
                    }
                    //passo in rassegna i lavori. man mano che li incontro..switch off
                    while (cod.Lavori.Where<Lavoro>(lav => lav.ProcessedSuccess == true && lav.InPrintQueue==false).Count() != 0 && cur.CancellationPending == false)
                    {

                        // InPrintQueue is set as the job is grouped, so a later printing failure
                        // does not put it back in line.
                        Lavoro job = cod.Lavori.Where<Lavoro>(lav => lav.ProcessedSuccess == true && lav.InPrintQueue == false).ToList()[0];
                        job.InPrintQueue = true;

                        // PageNumber indexes the list directly, so it must lie between 0 and
                        // maxPagine minus 1.
                        listaPagine[job.PageNumber].Add(job);
                    }
                    //Non putno inviare a stampare pg se non ci stanno lavori. pg corrompe il pc          
                    if (listaPagine.Count > 0)
                    {
                
                        // A new document is built each run, but the queue's settings object below
                        // is reused across runs.
                        PrintDocument pg = new PrintDocument();
                        // Created once per queue, on the first run that reaches printing, and kept
                        // on the queue afterwards.
                        if (cod.printsettings == null)
                        {
                            PrinterSettings printSettings = new PrinterSettings();
                            printSettings.PrinterName = cod.StampanteAssociata;
                            printSettings.PrintFileName = "SUBLIMATION RIP";
                            cod.printsettings = printSettings;
                        }
                        //se ho specificato un formato di stampa per questa coda lo applico al doc
                        foreach (PaperSize ps in cod.printsettings.PaperSizes)
                        {
                            // Paper is matched by exact name. With no match the printer's default
                            // paper and margins stay in place.
                            if (ps.PaperName == cod.Carta)
                            {
                                cod.printsettings.DefaultPageSettings.PaperSize = ps;
                                //30Ottobre 2015 bordo 0 non c'entra nulla con le dimensioni della stampa in questo modo
                                cod.printsettings.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                                break;
                            }
                        }
                        var ps1 = cod.printsettings;
                        pg.DocumentName = "SUBLIMATION RIP";
                        pg.PrinterSettings = ps1;
                        pg.DefaultPageSettings = ps1.DefaultPageSettings;
                        UIDispatcher?.Invoke(() => { cod.StatoLavoro = TranslationService.CurrentTranslator.GetString("STAMPA IN CORSO"); });

                        // Each call draws the first page list and then removes it. HasMorePages
                        // stays true while lists remain, so the printer gets one page per list, in
                        // page order.
                        pg.PrintPage += new PrintPageEventHandler((s, pager) =>
                        {
                            RectangleF r1 = pager.PageSettings.PrintableArea;

                            if (listaPagine.Count != 0)
                            {

                                foreach (Lavoro printjob in listaPagine[0])
                                {
                                    
                                    System.Drawing.Point p1 = new System.Drawing.Point();

                                    ///qui ci va il dimensionamento 
                                    ///0Giugno 2015..correzione origin
                                    p1.X = (int)((printjob.X ) / 2.54 * 100);
                                    p1.Y = (int)((printjob.Y) / 2.54 * 100);

                                    //errore partenza tagliata
                                    if (printjob.PageHeightSize != 0)
                                    {
                                        // Makes Y relative to the job's own page: Y 35, PageNumber
                                        // 1 and PageHeightSize 30 give 5 cm, truncated to 196.
                                        p1.Y = (int)((printjob.Y - (printjob.PageNumber * printjob.PageHeightSize)) / 2.54 * 100);
                                    }
                                    try
                                    {
                                        Image img = Image.FromFile(printjob.montageFile);
                                        
                                        // The job is drawn at its size on the table, turned with the file by the RIP
                                        bool turned = printjob.rotationAngle == 90 || printjob.rotationAngle == 270;
                                        // For 90 or 270 the size is swapped to match the turned
                                        // file: Width 10 and Height 15 at 90 give w 590 and h 393.
                                        int w = (int)((turned ? printjob.Height : printjob.Width) / 2.54 * 100);
                                        int h = (int)((turned ? printjob.Width : printjob.Height) / 2.54 * 100);
                                        pager.Graphics.DrawImage(img, new System.Drawing.Rectangle(p1.X, p1.Y, w, h));

                                        if (UseWatermark)
                                        {
                                            // The watermark box comes from the image's pixels and
                                            // DPI, cut to whole inches before scaling: 1000 px at
                                            // 300 dpi gives 3, then 300. It may differ from the
                                            // drawn w and h.
                                            GetWatermarkGDIPlus(pager.Graphics, App.programName, "Arial", (int)(img.Width / img.HorizontalResolution) * 100, (int)(img.Height / img.VerticalResolution) * 100, p1.X, p1.Y);
                                        }
                                        
                                        img.Dispose();
                                        img = null;
                                        // The image is disposed first because Image.FromFile keeps
                                        // the file locked. If drawing failed, the temp file is not
                                        // deleted.
                                        File.Delete(printjob.montageFile);
                                        
                                        UIDispatcher?.Invoke(() =>
                                        {
                                            printjob.ShortStatus = "[PRINTED]";
                                            printjob.ShortStatusColor = "Green";
                                            printjob.ErrorDetail = "";
                                        });

                                        
                                    }
                                    catch (Exception exe1)
                                    {
                                        // A failure marks only this job. The rest of the page is
                                        // still drawn and the page still advances.
                                        UIDispatcher?.Invoke(() =>
                                        {
                                            printjob.ShortStatus = "[ERROR]";
                                            printjob.ShortStatusColor = "Red";
                                            printjob.ErrorDetail = exe1.Message + "\n" + exe1.InnerException?.Message + "\n" + exe1.StackTrace;
                                        });

                                    }



                                }

                                // Removing the list keeps listaPagine[0] pointing at the next page
                                // for the next PrintPage call.
                                listaPagine.RemoveAt(0);
                                if (listaPagine.Count > 0)
                                    pager.HasMorePages = true;
                                else
                                {
                                    pager.HasMorePages = false;
                                }

                            }



                        });

                        pg.EndPrint += new PrintEventHandler((s, pe) =>
                        {                  
                            // Runs when the spooler has received the whole document, not when the
                            // paper is out.
                            UIDispatcher?.Invoke(() => { cod.StatoLavoro = TranslationService.CurrentTranslator.GetString("STAMPA INVIATA"); });
                        });

                        // Cancelling does not stop printing once it starts; it only keeps the
                        // run from being restarted.
                        pg.Print();

                    }
                    // Only reached without an exception; WorkCompleted needs it to restart the
                    // run.
                    e.Result = true;
                    // CancellationPending is cleared before WorkCompleted runs, so a cancelled run says so here
                    e.Cancel = cur.CancellationPending;


                }
                catch (Exception ex1)
                {
                    // Any exception ends the run with Result unset, so WorkCompleted does not
                    // restart it. Jobs left unprocessed wait for the next FitQueue.
                    UIDispatcher?.Invoke(() =>
                    {
                        cod.StatoErrore = ex1.Message;
                        cod.StatoLavoro = TranslationService.CurrentTranslator.GetString("ERRORE");
                    });
                }
            }
        }
    }
    /// <summary>
    /// Ripetuta a questo punto in mod shared, crap di asp.net..
    /// </summary>
    public class PrinterData
    {
        /// <summary>
        /// All four settings start at 1, so they read as 1 until a caller sets them.
        /// </summary>
        public PrinterData()
        {
            //Implementazione dei valori iniziali..in caso vengano interrogate senza che vengano settati valori,
            //devono restituire questi..
            this.Duplex = 1;
            this.source = 1;
            this.Orientation = 1;
            this.Size = 1;
        }
        
        public int Duplex { get; set; }

        public int source { get; set; }

        public int Orientation { get; set; }

        public int Size { get; set; }


    }


}
