/*
 * Drives the main window of a print-composition program. At start-up it either builds the
 * interface from locally installed layouts, clip art, templates and print queues, or, when nothing
 * is installed yet, downloads them on a BackgroundWorker and restarts. The left side composes a
 * page on pp1 from built-in product layouts, .cld archives, pictures, clip art and text. That page
 * is rendered to a JPEG, which becomes an ImageItem on the working table canvas.
 * OptimizeWorkingTable packs those items onto the selected sheet, and sending the table turns them
 * into Lavoro jobs in the selected queue. Closing the window saves the table's file list and the
 * sheet and queue choices, and InitUserInterface reads them back at the next start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using MelraRen.BookEditor.Controls.CS;
using GarvaNex.ImagingWrapper;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow: Window, INotifyPropertyChanged {
        /// <summary>
        /// Every lookup in the window goes through this: Italian text is passed to GetString and
        /// the result is shown. The constructor also installs it as
        /// TranslationService.CurrentTranslator, and SetLanguage_Click uses it to change the
        /// startup language.
        /// </summary>
        public BelroTor.i18n translator = new DefaultTranslator();
        public MainWindow()
        {
            // These static settings on TranslationService and PhotoPage are assigned before
            // InitializeComponent, so they are in place when the XAML builds its controls, pp1
            // among them.
            TranslationService.CurrentTranslator = translator;
            PhotoPage.langLocation = DefaultTranslator.langDir;
            LicenseControl.SetUserPassword("TEST", "LICENSE_KEY_PLACEHOLDER");
            PhotoPage.language = "it-IT";

            InitializeComponent();

            // Routes the standard window-chrome commands to the handlers in the region near the
            // end. Maximize and restore are enabled only while ResizeMode allows resizing;
            // minimize is enabled unless ResizeMode is NoResize.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
            // One worker serves both first-install downloading and the silent refresh started at
            // the end of InitUserInterface. Window_Loaded takes exactly one of those two paths, so
            // RunWorkerAsync is called once per start.
            productUpdateThread.DoWork += new DoWorkEventHandler(ProductUpdateThread_DoWork);
            
            // With the window as its own DataContext, the XAML can bind to WaitMessageText and
            // WaitMessageText2, which raise PropertyChanged.
            this.DataContext = this;
        }

        /// <summary>
        /// Set by pp1_SelectionChanged to the edit tab. LoadAdvancedLayout reads it to focus the
        /// text box of a TextPanel after adding a text block.
        /// </summary>
        private TabItem currentEditObjectTab = null;
        private SplashScreen ss = null;
        BackgroundWorker productUpdateThread = new BackgroundWorker() { WorkerSupportsCancellation = true };
        /// <summary>
        /// True only on the first-install path of Window_Loaded. It makes the worker report
        /// progress in the overlay and restart the application once all downloads are done.
        /// </summary>
        private bool FirstInstall = false;

        

        /// <summary>
        /// Runs on the worker thread. It first checks for a newer installer, then refreshes five
        /// resource groups in order: layouts (skipped when the customlayouts feature is present),
        /// the ProfilePro group, clip art, opacity masks and templates. Each group asks
        /// UpdateManager for a map of remote source to local destination plus a list of files to
        /// delete. It downloads until the map is empty or cancellation is requested, then deletes
        /// the listed files. Every UI change goes through Dispatcher.Invoke, because this thread
        /// does not own the window.
        /// </summary>
        private void ProductUpdateThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // With a debugger attached, the installer check is skipped entirely; the resource
            // refresh below still runs.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                bool isnew = UpdateManager.IsNewVersionAvailable();
                if (isnew)
                {
                    // The installer is downloaded when there is no local checksum or it differs
                    // from the remote one. The else branch covers a local copy whose checksum
                    // already equals the remote one, so the user is asked to install straight away
                    // without downloading again.
                    if (UpdateManager.GetLocalSoftwareMD5() == "" || (UpdateManager.GetLocalSoftwareMD5() != "" && UpdateManager.GetLocalSoftwareMD5() != UpdateManager.GetRemoteSoftwareMD5())) { 
                        bool downloaded = UpdateManager.downloadFile(UpdateManager.DownloadSoftwareUrl, UpdateManager.GetLocalSoftwareDownload());
                        bool goodsize = false;
                        if (downloaded) {
                            try {
                                FileInfo test = new FileInfo(UpdateManager.GetLocalSoftwareDownload());
                                // A download counts only if the file is larger than 64 * 1000 =
                                // 64000 bytes. Any failure reading the file leaves goodsize false,
                                // so the install prompt is not shown.
                                if (test.Length > 64 * 1000)
                                {
                                    goodsize = true;
                                }
                                test = null;
                            } catch { }

                            if (goodsize) {
                                // The local checksum is read again after the download, so the
                                // prompt appears only when the new file matches the remote
                                // checksum.
                                if (UpdateManager.GetLocalSoftwareMD5() == UpdateManager.GetRemoteSoftwareMD5()) {
                                    if (MessageBox.Show(translator.GetString("Una nuova versione del software è stata scaricata. Vuoi installare ora?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { 
                                        //The installer was downloaded, launch it
                                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UpdateManager.GetLocalSoftwareDownload()) { UseShellExecute = true });
                                        // Shutdown must run on the UI thread, hence the Invoke; by
                                        // this point the installer has already been started
                                        // through the shell.
                                        this.Dispatcher.Invoke(new Action(() => App.Current.Shutdown(0)));
                                    }
                                }
                            }

                        }
                    }
                    else {
                        if (MessageBox.Show(translator.GetString("Una nuova versione del software è stata scaricata. Vuoi installare ora?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { 
                            //The installer was downloaded, launch it
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UpdateManager.GetLocalSoftwareDownload()) { UseShellExecute = true });
                            this.Dispatcher.Invoke(new Action(() => App.Current.Shutdown(0)));
                        }
                    }
                }
            }
            
            // hasErrors and needDelete are out parameters shared by all the resource groups below,
            // and each UpdateManager call sets both again.
            bool hasErrors = false;
            List<string> needDelete = null;
            if (!App.FeatureIsPresent("customlayouts"))
            {
                // Keys are passed to downloadFile as the source, the same position as
                // DownloadSoftwareUrl above, and values as the local destination.
                Dictionary<string, string> toDownload = UpdateManager.GetMaschereRemote(out hasErrors, out needDelete);
                int total = toDownload.Count;
                if (!hasErrors)
                {
                    // Each pass downloads the first entry of the map and then removes it, so the
                    // loop ends when all entries are used up or CancellationPending becomes true.
                    // An entry is removed whether or not downloadFile succeeded, so it is not
                    // tried again in this run.
                    while (!productUpdateThread.CancellationPending && toDownload.Count != 0)
                    {
                        bool downloaded = UpdateManager.downloadFile(toDownload.First().Key, toDownload.First().Value);

                        toDownload.Remove(toDownload.First().Key);
                        if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                        {
                            // Progress counts finished items against the count taken before the
                            // loop. With 12 entries, after the third download the map holds 9, so
                            // the text shows 12 - 9 = 3 of 12.
                            WaitMessageText2 = translator.GetString("Installazione") + " " + (total - toDownload.Count) + " " + translator.GetString("di") + " " + total;
                        }));
                        if (toDownload.Count == 0) break;
                    }
                }
                // Deletion is tried once per listed path. A file that cannot be deleted is dropped
                // from the list without a message.
                while (needDelete.Count > 0)
                {
                    try
                    {
                        File.Delete(needDelete[0]);
                    }
                    catch { }
                    needDelete.RemoveAt(0);
                }
            }
            // Each group's overlay texts are set before its remote list is fetched, so the overlay
            // names the group while that list is still being gathered.
            if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                {
                    WaitMessageText = "Sto installando i profili";
                    WaitMessageText2 = "Completamento";
                })
            );
            hasErrors = false;
            // From here on, every group runs whether or not the customlayouts feature is present.
            Dictionary<string, string> toDownloadProfilePro = UpdateManager.GetProfileProRemote(out hasErrors, out needDelete);
            int total2 = toDownloadProfilePro.Count;
            if (!hasErrors)
            {
                while (!productUpdateThread.CancellationPending && toDownloadProfilePro.Count != 0)
                {
                    bool downloaded = UpdateManager.downloadFile(toDownloadProfilePro.First().Key, toDownloadProfilePro.First().Value);

                    toDownloadProfilePro.Remove(toDownloadProfilePro.First().Key);
                    if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                    {
                        WaitMessageText2 = translator.GetString("Installazione") + " " + (total2 - toDownloadProfilePro.Count) + " " + translator.GetString("di") + " " + total2;
                    }));
                    if (toDownloadProfilePro.Count == 0) break;
                }

            }
            while (needDelete.Count > 0)
            {
                try
                {
                    File.Delete(needDelete[0]);
                }
                catch { }
                needDelete.RemoveAt(0);
            }

            if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                {
                    WaitMessageText = "Sto installando le clip art";
                })
            );
            hasErrors = false;
            Dictionary<string, string> toDownloadCliparts = UpdateManager.GetClipArtRemote(out hasErrors, out needDelete);
            // total2 is reused for each following group and holds that group's item count from
            // before its download loop.
            total2 = toDownloadCliparts.Count;
            if (!hasErrors)
            {
                while (!productUpdateThread.CancellationPending && toDownloadCliparts.Count != 0)
                {
                    bool downloaded = UpdateManager.downloadFile(toDownloadCliparts.First().Key, toDownloadCliparts.First().Value);

                    toDownloadCliparts.Remove(toDownloadCliparts.First().Key);
                    if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                    {
                        WaitMessageText2 = translator.GetString("Installazione") + " " + (total2 - toDownloadCliparts.Count) + " " + translator.GetString("di") + " " + total2;
                    }));
                    if (toDownloadCliparts.Count == 0) break;
                }

            }
            while (needDelete.Count > 0)
            {
                try
                {
                    File.Delete(needDelete[0]);
                }
                catch { }
                needDelete.RemoveAt(0);
            }
            if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                {
                    WaitMessageText = "Sto installando le trasparenze";
                })
            );
            hasErrors = false;
            Dictionary<string, string> toDownloadOpacity = UpdateManager.GetOpacityRemote(out hasErrors, out needDelete);
            total2 = toDownloadOpacity.Count;
            if (!hasErrors)
            {
                while (!productUpdateThread.CancellationPending && toDownloadOpacity.Count != 0)
                {
                    bool downloaded = UpdateManager.downloadFile(toDownloadOpacity.First().Key, toDownloadOpacity.First().Value);

                    toDownloadOpacity.Remove(toDownloadOpacity.First().Key);
                    if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                    {
                        WaitMessageText2 = translator.GetString("Installazione") + " " + (total2 - toDownloadOpacity.Count) + " " + translator.GetString("di") + " " + total2;
                    }));
                    if (toDownloadOpacity.Count == 0) break;
                }

            }
            while (needDelete.Count > 0)
            {
                try
                {
                    File.Delete(needDelete[0]);
                }
                catch { }
                needDelete.RemoveAt(0);
            }
            if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                {
                    WaitMessageText = "Sto installando i templates";
                })
            );
            hasErrors = false;
            Dictionary<string, string> toDownloadTemplates = UpdateManager.GetTemplatesRemote(out hasErrors, out needDelete);
            total2 = toDownloadTemplates.Count;
            if (!hasErrors)
            {
                while (!productUpdateThread.CancellationPending && toDownloadTemplates.Count != 0)
                {
                    bool downloaded = UpdateManager.downloadFile(toDownloadTemplates.First().Key, toDownloadTemplates.First().Value);

                    toDownloadTemplates.Remove(toDownloadTemplates.First().Key);
                    if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                    {
                        WaitMessageText2 = translator.GetString("Installazione") + " " + (total2 - toDownloadTemplates.Count) + " " + translator.GetString("di") + " " + total2;
                    }));
                    if (toDownloadTemplates.Count == 0) break;
                }

            }
            if (FirstInstall) this.Dispatcher.Invoke(new Action(() =>
                {
                    WaitMessageText2 = "Completamento";
                })
            );

            while (needDelete.Count > 0)
            {
                try
                {
                    File.Delete(needDelete[0]);
                }
                catch { }
                needDelete.RemoveAt(0);
            }
            // On first install the normal interface is never built. After the last group, the
            // overlay is cleared and App.Restart runs on the UI thread, so the next start goes
            // through Window_Loaded again with the downloaded resources on disk.
            if (FirstInstall)
            {
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        IsBusy = false;
                        App.Restart();
                    })
                );
            } 
        }

        

        private bool _isbusy = false;
        /// <summary>
        /// Shows or hides the full-window Overlay directly and raises no PropertyChanged. Because
        /// it touches a control, it must be set on the UI thread, which is why the worker and
        /// completion handlers wrap it in Dispatcher.Invoke.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isbusy;
            }
            set
            {
                _isbusy = value;
                if (_isbusy)
                {
                    Overlay.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    Overlay.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }
        private string _waitMessageText = "";
        /// <summary>
        /// Stores the untranslated text and shows its translation. The setter writes the TextBlock
        /// directly as well as raising PropertyChanged, and the getter translates again on every
        /// read.
        /// </summary>
        public string WaitMessageText
        {
            get
            {
                return translator.GetString(_waitMessageText);
            }
            set
            {
                _waitMessageText = value;
                WaitMessageTextblock.Text = translator.GetString(_waitMessageText);
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("WaitMessageText"));
                }
            }
        }
        private string _waitMessageText2 = "";
        /// <summary>
        /// Second overlay line, used for progress such as the download count; it works the same way
        /// as WaitMessageText.
        /// </summary>
        public string WaitMessageText2
        {
            get
            {
                return translator.GetString(_waitMessageText2);;
            }
            set
            {
                _waitMessageText2 = value;
                WaitMessage2Textblock.Text = translator.GetString(_waitMessageText2);
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("WaitMessageText2"));
                }
            }
        }

        //--- WORKING TABLE CANVAS WARNINGS ---
        private void EnableCanvasWarning(string text) {
            // Shown by OptimizeWorkingTable when an item cannot be placed, with the text
            // translated on display. DisableCanvasWarning runs at the start of every packing pass
            // and clears it.
            canvasWarnings.Visibility = System.Windows.Visibility.Visible;
            warningText.Text = translator.GetString(text);
        }
        private void DisableCanvasWarning() {
            canvasWarnings.Visibility = System.Windows.Visibility.Collapsed;
            warningText.Text = "";
        }
        //-------------------------------------

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Runs before Window_Loaded. Category lists are filled from the managers here. The
            // first clip art, opacity and template category is selected when any exist, which
            // fires the matching SelectionChanged handlers and fills their item lists.
            this.Icon = App.iconSource;
            this.Title = App.programName;
            try
            {
                if (App.LogoImage != null)
                {
                    this.image.Source = App.LogoImage;
                }
            }
            catch { }
            
            this.Cursor = Cursors.Wait;

            //._._._._._.
            LayoutCategoriesList.ItemsSource = ProductManager.GetCategories(translator);
            ClipartCategories.ItemsSource = GraphicsManager.GetCategories(translator);
            OpacityCategories.ItemsSource = OpacityManager.GetCategories(translator);
            TemplateCategories.ItemsSource = TemplateManager.GetCategories(translator);

            if (ClipartCategories.Items.Count > 0) ClipartCategories.SelectedIndex = 0;
            if (OpacityCategories.Items.Count > 0) OpacityCategories.SelectedIndex = 0;
            if (TemplateCategories.Items.Count > 0) TemplateCategories.SelectedIndex = 0;

            // The wait cursor covers only the category loading above.
            this.Cursor = null;

            // Loads the saved print queues; InitUserInterface later reads them through
            // CodaManager.ListaCode.
            CodaManager.CaricaCode();
            
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The overlay appears at once; the real start-up work is queued below.
            IsBusy = true;
            WaitMessageText = "Sto aprendo il programma";
            WaitMessageText2 = "";
            LicenseManager.WelcomeScreen(this);
            // Queued at Background priority, so it runs after the dispatcher has handled
            // higher-priority work, such as layout and rendering of the overlay set just above.
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    PrinterManager.InitWorkerThreads(Dispatcher);
                    // An empty layout category list means nothing is installed yet. The exception
                    // is the customlayouts feature, where layouts come from user .cld files and no
                    // download is needed.
                    if (LayoutCategoriesList.Items.Count > 0 || App.FeatureIsPresent("customlayouts"))
                    {
                        InitUserInterface();
                    }else{
                        // First install needs the network. Without it, the program shows a message
                        // and shuts down instead of starting the worker.
                        if (!UpdateManager.ConnectedToInternet())
                        {
                            MessageBox.Show(translator.GetString("Il PC deve essere connesso ad internet per continuare l'installazione. Disattiva eventuali Anti-Virus o Firewall, poi riavvia il programma."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            Application.Current.Shutdown();
                            return;
                        }
                        FirstInstall = true;
                        WaitMessageText = "Sto installando i layout";
                        WaitMessageText2 = "Ci vogliono alcuni minuti";
                        productUpdateThread.RunWorkerAsync();
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Prepares the interface for a normal start and ends by starting the background refresh.
        /// In order, it selects the first layout category and loads the first product. It then
        /// fills the sheet, queue and quality selectors and restores the working table and hot
        /// folder from files written at the last close. Finally it reapplies the saved sheet and
        /// queue, makes sure the archive folder exists and sets up receipts.
        /// </summary>
        private void InitUserInterface()
        {
            FrameworkElement f = null;
            // The first category's button lives inside an item DataTemplate. The code finds the
            // generated container, its ContentPresenter and the element named button, then raises
            // Click on it, which runs LayoutCategoryButton_Click as if the user had pressed it. If
            // the container has not been generated yet, this step is skipped.
            if (LayoutCategoriesList.Items.Count > 0)
                f = LayoutCategoriesList.ItemContainerGenerator.ContainerFromItem(LayoutCategoriesList.Items[0]) as FrameworkElement;
            if (f != null)
            {
                ContentPresenter presenter = VisualTreeWalker.FindVisualChild<ContentPresenter>(f);
                if (presenter == null) return;

                DataTemplate dataTemplate = presenter.ContentTemplate;
                Button x = (Button)dataTemplate.FindName("button", presenter);
                x.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            RiempimentoTab.IsSelected = true;
            // Importing products is offered only with the customlayouts feature, where layouts are
            // user .cld files.
            if (App.FeatureIsPresent("customlayouts"))
            {
                importaProdotti.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                importaProdotti.Visibility = System.Windows.Visibility.Hidden;
            }

            // Products of category 0 are loaded even when the simulated click above was skipped.
            // With customlayouts the first product is opened as a .cld archive through its
            // cldFile; otherwise it is opened as a mask layout.
            List<LayoutProduct> x2 = ProductManager.GetProducts(translator,0);
            if (x2.Count>0)
            {
                if (!App.FeatureIsPresent("customlayouts")) LoadProductLayout(x2[0]); else
                {
                    LoadAdvancedLayout(x2[0].cldFile);
                }
            }
            //._._._._._.
            paperSelector.ItemsSource = FormatManager.GetPapers();
            // Selecting the first sheet fires paperSelector_SelectionChanged, which sizes the
            // working table before the restored files are added.
            if (paperSelector.Items.Count > 0) paperSelector.SelectedIndex = 0;
            //._._._._._.
            CodediStampa.ItemsSource = CodaManager.ListaCode();
            if (CodediStampa.Items.Count > 0) CodediStampa.SelectedIndex = 0;

            QualitySelector.ItemsSource = CodaManager.GetOpzioniQualita();
            //._._._._._.
            XmlSerializer ser = new XmlSerializer(typeof(List<string>));
            // CurrentWorkingTable.wwt is an XML list of source paths written by Window_Closing.
            // Each path is queued again through MettiInCoda, which adds its item on a later
            // dispatcher pass. A file that cannot be opened or parsed is ignored.
            if (File.Exists(CodaManager.ripDir + "\\CurrentWorkingTable.wwt"))
            {
                try
                {
                    FileStream fs = new FileStream(CodaManager.ripDir + "\\CurrentWorkingTable.wwt", System.IO.FileMode.Open);
                    try
                    {
                        IsBusy = true;
                        List<string> m = (List<string>)ser.Deserialize(fs);
                        foreach (string s in m)
                        {
                            MettiInCoda(s);
                        }
                        IsBusy = false;
                    }
                    catch { }
                    fs.Close();

                    ser = null;
                    fs.Dispose();
                }
                catch { }
            }
            //._._._._._.
            XmlSerializer ser2 = new XmlSerializer(typeof(List<HotFolderSet>));
            // Only the first entry of Hotfolders.whf is used, matching HotFolderButton_Click,
            // which always writes a one-item list.
            if (File.Exists(CodaManager.ripDir + "\\Hotfolders.whf"))
            {
                FileStream fs = new FileStream(CodaManager.ripDir + "\\Hotfolders.whf", System.IO.FileMode.Open);
                try
                {
                    List<HotFolderSet> m = (List<HotFolderSet>)ser2.Deserialize(fs);
                    if (m.Count >= 1)
                        HotfolderManager.hotfolder1 = m[0];
                }
                catch { }
                fs.Close();

                ser2 = null;
            }
            HotfolderManager.TryStartHotfolder();
            //._._._._._.
            try
            {
                // The saved sheet is matched first by equality and then by FormatName, since the
                // loaded object may be a different instance from those in the list. A saved format
                // whose FormatName equals that of the third list entry selects that entry. With no
                // match, the first sheet stays selected.
                SheetFormat s = OptionManager.LoadOption(typeof(SheetFormat));
                if (s == null) { }
                else
                {
                    if (paperSelector.Items.Contains(s)) paperSelector.SelectedItem = s; else
                    {
                        foreach (SheetFormat sf in (List<SheetFormat>)paperSelector.ItemsSource)
                        {
                            if (sf.FormatName == s.FormatName)
                            {
                                paperSelector.SelectedItem = sf;
                                break;
                            }
                        }
                    }


                }
            }
            catch (Exception)
            {
            }
            //._._._._._.
            try
            {
                // A saved queue replaces the queue list with a one-item list holding only that
                // queue, and its Lavori are emptied. Selecting it fires
                // CodediStampa_SelectionChanged, which binds the queue panel.
                CodaStampa s = OptionManager.LoadOption(typeof(CodaStampa));
                if (s == null) { }
                else
                {
                    CodediStampa.ItemsSource = new List<CodaStampa>(new CodaStampa[] { s });
                    CodediStampa.SelectedItem = s;
                    s.Lavori.Clear();
                }
            }
            catch { }
            //._._._._._.
            if (!Directory.Exists(ArchiveManager.archiveDir))
            {
                ArchiveManager.archiveDir = App.programDir + "Archive\\";
                if (!Directory.Exists(ArchiveManager.archiveDir))
                {
                    Directory.CreateDirectory(ArchiveManager.archiveDir);
                }
            }

            //._._._._._.
            RicevutaManager.init(1);

            IsBusy = false;

            // On a normal start FirstInstall is false, so this refresh updates resources without
            // touching the overlay or restarting.
            productUpdateThread.RunWorkerAsync();
        }

        // --- PRODOTTI ---
        private string _currentProductName = "";
        /// <summary>
        /// Folder of the last category button clicked. importaProdotti_Click copies imported .cld
        /// files into it.
        /// </summary>
        private string _lastProductPath = "";
        private void LayoutCategoryButton_Click(object sender, RoutedEventArgs e)
        {

            // The category index is found from the button's content in the list shown. It then
            // picks from the list GetCategories returns for a null translator, so both lists must
            // share the same order.
            int iindex = LayoutCategoriesList.Items.IndexOf((sender as Button).Content);


            _lastProductPath = ProductManager.productPath + "\\" + ProductManager.GetCategories(null)[iindex];

            ProductAdditional tmpContent = null;
            // Categories and products can carry extra links (purchase, description, tutorial)
            // shown in ProductAdditionalTab. The tab appears only when ProductAdditionalManager
            // has an entry for this name.
            if (ProductAdditionalManager.Instance().IsAvailable((sender as Button).Content.ToString()))
            {

                tmpContent = ProductAdditionalManager.Instance().Get((sender as Button).Content.ToString());
                ProductAdditionalTab.DataContext = tmpContent;
                ProductAdditionalTab.Visibility = System.Windows.Visibility.Visible;
                ProductAdditionalTab.Focus();
            }
            else
            {
                ProductAdditionalTab.DataContext = null;
                ProductAdditionalTab.Visibility = System.Windows.Visibility.Collapsed;
            }

            List<LayoutProduct> x = ProductManager.GetProducts(translator,iindex);
            LayoutList.ItemsSource = x;
            // Scrolling to the first product resets the list position when switching category.
            if (x.Count > 0) LayoutList.ScrollIntoView(x[0]);
            ProductTitle.Text = (sender as Button).Content as string;
        }
        private void ClipartCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index of the newly selected category decides which graphics GraphicsManager
            // returns.
            int iindex = ClipartCategories.Items.IndexOf(e.AddedItems[0]);
            List<GraphicsElement> x = GraphicsManager.GetGraphics(translator, iindex);

            ClipartList.ItemsSource = x;
            if (x.Count > 0) ClipartList.ScrollIntoView(x[0]);
        }
        private void TemplateCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int iindex = TemplateCategories.Items.IndexOf(e.AddedItems[0]);
            List<TemplatesElement> x = TemplateManager.GetGraphics(translator, iindex);

            TemplateList.ItemsSource = x;
            if (x.Count > 0) TemplateList.ScrollIntoView(x[0]);
            // Marking it handled stops this routed SelectionChanged from bubbling up to enclosing
            // selectors.
            e.Handled = true;
        }
        private void LayoutList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        /// <summary>
        /// Resets pp1 to a blank page shaped by a built-in product. This means default colors,
        /// ruler and margins, no children, the product's page size and mask, 200 DPI output and its
        /// display image if it has one. The replace and rotate buttons are disabled because nothing
        /// is selected afterwards.
        /// </summary>
        private void LoadProductLayout(LayoutProduct cur)
        {
            _currentProductName = cur.Name;
            ProductAdditional tmpContent = null;
            if (ProductAdditionalManager.Instance().IsAvailable(cur.Name))
            {

                tmpContent = ProductAdditionalManager.Instance().Get(cur.Name);
                ProductAdditionalTab.DataContext = tmpContent;
                ProductAdditionalTab.Visibility = System.Windows.Visibility.Visible;
                ProductAdditionalTab.Focus();
            }
            else
            {
                ProductAdditionalTab.DataContext = null;
                ProductAdditionalTab.Visibility = System.Windows.Visibility.Collapsed;
            }


            // Clearing the solid background makes GetBackground return the checkered brush.
            PhotoPage.SetSolidBackground(pp1, null);
            pp1.SetValue(PhotoPage.IsCustomUserModelProperty, false);
            this.pp1.Background = GetBackground(pp1);

            pp1.color_pageborder = Colors.Black;
            pp1.color_secmargin = Colors.Red;
            pp1.color_secmargin2 = Colors.White;
            pp1.color_secmarginfill = Colors.Pink;
            pp1.color_object_line1 = Colors.White;
            pp1.color_object_line2 = Colors.Black;
            pp1.color_switch_size = 1;
            pp1.Margin = new System.Windows.Thickness(30, 40, 30, 30);
            pp1.SetRulerColor(Colors.Black);
            pp1.UpdateLayout();
            pp1.InvalidateMeasure();
            pp1.Children.Clear();

            this.pp1.PageSizeCentimeters = cur.maskSize;
            this.pp1.LayerMask = cur.Mask;
            this.pp1.OutputDPI = 200;
            this.pp1.SetDisplayLayer(null);

            // An empty displayFilePath leaves the display layer cleared by SetDisplayLayer(null)
            // above.
            if (cur.displayFilePath != "")
            {
                if (filecrypt.IsEncrypted(cur.displayFilePath))
                {
                    // Encrypted display images are decrypted to memory. OnLoad caching makes the
                    // BitmapImage read all its data during EndInit, which is why the stream can be
                    // closed right after. DecodePixelHeight decodes the picture at 500 pixels
                    // high.
                    MemoryStream decr = filecrypt.DecryptFile(cur.displayFilePath);
                    decr.Seek(0, SeekOrigin.Begin);
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.DecodePixelHeight = 500;
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    img.StreamSource = decr;
                    img.EndInit();
                    decr.Close();
                    decr = null;
                    this.pp1.SetDisplayLayer(img);
                }
                else
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    img.DecodePixelHeight = 500;

                    img.UriSource = new Uri(cur.displayFilePath);
                    img.EndInit();
                    this.pp1.SetDisplayLayer(img);
                }
            }

            // Layout is invalidated after the page size and layers change, and the container zoom
            // goes back to 0.95.
            pp1.InvalidateArrange();
            pp1.UpdateLayout();
            pp1.InvalidateMeasure();
            this.ppContainer.ZoomValue = 0.95;
            SostituisciFoto.IsEnabled = false;
            RuotaFoto90.IsEnabled = false;
        }

        /// <summary>
        /// Built on the first call to GetBackground and shared by every later call.
        /// </summary>
        private static DrawingBrush checkerBrush = null;

        /// <summary>
        /// Returns the solid background PhotoPage holds for the element, or a checkered brush when
        /// there is none. The tile is 2 * 16 = 32 units, with light gray squares in its top-left
        /// and bottom-right quarters.
        /// </summary>
        public static Brush GetBackground(FrameworkElement v)
        {
            // First proces special cases
            if (MelraRen.BookEditor.Controls.CS.PhotoPage.GetSolidBackground(v) != null)
            {
                return MelraRen.BookEditor.Controls.CS.PhotoPage.GetSolidBackground(v);
            }
            else
            {
                double zoom = 1;

                int a64 = (int)(zoom * 16);
                if (checkerBrush == null)
                {
                    checkerBrush = new DrawingBrush();
                    DrawingGroup dg = new DrawingGroup();
                    GeometryDrawing d1 = new GeometryDrawing();
                    GeometryGroup gg = new GeometryGroup();
                    gg.Children.Add(new RectangleGeometry(new Rect(0, 0, a64, a64)));
                    gg.Children.Add(new RectangleGeometry(new Rect(a64, a64, a64, a64)));
                    d1.Geometry = gg;
                    d1.Brush = Brushes.LightGray;
                    d1.Pen = null;
                    dg.Children.Add(d1);
                    checkerBrush.Drawing = dg;
                    checkerBrush.TileMode = TileMode.Tile;
                    checkerBrush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
                    checkerBrush.ViewportUnits = BrushMappingMode.RelativeToBoundingBox;
                    checkerBrush.Stretch = Stretch.None;

                }

                // Viewport is relative to the element's size. On a 640 by 480 element it becomes
                // 32/640 = 0.05 by 32/480 ≈ 0.067, giving 20 tiles across. Because the brush is
                // static, its Viewport always matches the element from the most recent call.
                checkerBrush.Viewport = new Rect(0, 0, (a64 * 2) / (v.Width), (a64 * 2) / (v.Height));
                return checkerBrush;
            }
        }



        //----------------------------- CHIUSURA FINESTRA PRINCIPALE -------------------
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Each step has its own try block, so a failure in one does not stop the later ones.
            // The temporary product folder is removed first.
            try
            {
                System.IO.Directory.Delete(ProductManager.tempPath, true);
            }
            catch { }
            try
            {
                // Writes the source path of every working table item to CurrentWorkingTable.wwt,
                // which InitUserInterface reads at the next start to rebuild the table.
                XmlSerializer ser = new XmlSerializer(typeof(List<string>));
                List<string> files = new List<string>();
                foreach (ImageItem rct in CurrentWorkingTable.Children)
                {
                    files.Add(rct.SourceFile);
                }
                FileStream fs = new FileStream(CodaManager.ripDir + "\\CurrentWorkingTable.wwt", System.IO.FileMode.Create);
                ser.Serialize(fs, files);
                ser = null;
                fs.Close();
                fs.Dispose();
            }
            catch { }
            
            try
            {
                CodaManager.SalvaCode();
            }
            catch { }
            //.............
            try
            {
                // The selected sheet and queue are saved through OptionManager, and
                // InitUserInterface loads them back by type.
                OptionManager.SaveOption("", paperSelector.SelectedItem);
            }
            catch { }
            //.............
            try
            {
                OptionManager.SaveOption("", CodediStampa.SelectedItem);
            }
            catch { }
            HotfolderManager.TryStopHotfolder();
        }
        //------------------------------------------------------

        // ------   FUNZIONI PER SPOSTAMENTO PAGINA E ZOOM -----
        private void ppContainer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        private void ppContainer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }
        private void ppContainer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zooms only while Ctrl is held, by 0.01 per wheel event in the direction of Delta.
            // Marking the event handled keeps parent controls from also acting on the wheel.
            if (ctrlPressed)
            {
                try
                {
                    if (e.Delta < 0) { 
                        ppContainer.ZoomValue -= 0.01; 
                    }
                    else { 
                        ppContainer.ZoomValue += 0.01; 
                    }
                }
                catch (Exception)
                {
                }
                e.Handled = true;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl is detected in both Key and SystemKey. Releasing any key clears the flag, not
            // only Ctrl.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.SystemKey == Key.LeftCtrl || e.SystemKey == Key.RightCtrl)
                ctrlPressed = true;
        }

        private bool ctrlPressed = false;
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            ctrlPressed = false;
        }

        private void ppContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize of the container resets the zoom to 0.95 and recomputes the checker tile
            // size for the page.
            ppContainer.ZoomValue = 0.95;
            pp1.Background = MainWindow.GetBackground(pp1);
        }
        private void pp1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            pp1.Background = MainWindow.GetBackground(pp1);
        }

        /// <summary>
        /// Opens a .cld file, which is a zip archive laid out as SalvaPreferito_Click writes it. An
        /// entry with the .cld extension holds the canvas, possibly encrypted, and entries inside a
        /// folder hold its linked files. The canvas stream is rebuilt as a PhotoPage by LoadCanvas,
        /// and its children are moved onto pp1. Any failure, from a missing file to a damaged
        /// archive, is caught, and pp1 keeps whatever state it had reached.
        /// </summary>
        private void LoadAdvancedLayout(string filePath)
        {
            // The product name comes from the file name, so Poster.cld gives Poster.
            // LayoutList_MouseDoubleClick overwrites it afterwards with the list entry's name.
            _currentProductName = Path.GetFileNameWithoutExtension(filePath);
            ProductAdditional tmpContent = null;
            if (ProductAdditionalManager.Instance().IsAvailable(_currentProductName))
            {

                tmpContent = ProductAdditionalManager.Instance().Get(_currentProductName);
                ProductAdditionalTab.DataContext = tmpContent;
                ProductAdditionalTab.Visibility = System.Windows.Visibility.Visible;
                ProductAdditionalTab.Focus();
            }
            else
            {
                ProductAdditionalTab.DataContext = null;
                ProductAdditionalTab.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Only with customlayouts is pp1 reset here, as in LoadProductLayout. Otherwise the
            // reset happens below, after the canvas is read, and only for layouts not marked as
            // custom user models.
            if (App.FeatureIsPresent("customlayouts")){
                PhotoPage.SetSolidBackground(pp1, null);
                pp1.SetValue(PhotoPage.IsCustomUserModelProperty, false);
                this.pp1.Background = GetBackground(pp1);

                pp1.color_pageborder = Colors.Black;
                pp1.color_secmargin = Colors.Red;
                pp1.color_secmargin2 = Colors.White;
                pp1.color_secmarginfill = Colors.Pink;
                pp1.color_object_line1 = Colors.White;
                pp1.color_object_line2 = Colors.Black;
                pp1.color_switch_size = 1;
                pp1.Margin = new System.Windows.Thickness(30, 40, 30, 30);
                pp1.SetRulerColor(Colors.Black);
                pp1.UpdateLayout();
                pp1.InvalidateMeasure();
                pp1.Children.Clear();

                this.pp1.OutputDPI = 200;
                this.pp1.SetDisplayLayer(null);
            }


            try
            {
                // Linked files go into a folder under savedTemplatesPath named after the file plus
                // _files, the same name SalvaPreferito_Click uses. LoadCanvas is given this
                // folder.
                string saveddir = ProductManager.savedTemplatesPath + "\\" + Path.GetFileNameWithoutExtension(filePath) + "_files";
                if (!Directory.Exists(saveddir))
                {
                    Directory.CreateDirectory(saveddir);
                }

                Stream ms = new MemoryStream();
                // Open archive from file
                Stream zipStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    // The extension test ignores case, so .CLD matches too. The entry is first
                    // copied to the temporary folder because filecrypt works on file paths.
                    if (Path.GetExtension(e.Name).TrimStart(new char[] { '.' }).ToLower() == "cld")
                    {
                        string tempFile = ProductManager.tempPath + "\\" + e.Name;
                        Stream src = e.Open();
                        Stream dest = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None);
                        src.CopyTo(dest);
                        dest.Close();
                        src.Close();
                        if (filecrypt.IsEncrypted(tempFile))
                        {
                            ms = filecrypt.DecryptFile(tempFile);
                        }
                        else
                        {
                            FileStream sr = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            sr.CopyTo(ms);
                            sr.Close();
                        }
                    }
                    else
                    {


                        // Entries whose full name differs from their name sit in a folder inside
                        // the archive; they are extracted flat into saveddir, overwriting older
                        // copies. Other root entries, such as the PNG preview SalvaPreferito_Click
                        // adds, are skipped.
                        if (e.Name != e.FullName)
                        {
                            string destination = saveddir + "\\" + e.Name;
                            Stream src = e.Open();
                            Stream dest = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                            src.CopyTo(dest);
                            dest.Close();
                            src.Close();
                        }
                    }
                }
                archive.Dispose();

                try
                {
                    // After the copy, ms may be positioned at its end, so it is rewound before
                    // LoadCanvas reads it.
                    ms.Seek(0, SeekOrigin.Begin);
                    PhotoPage p = MelraRen.BookEditor.Controls.CS.PhotoPage.LoadCanvas(ms, new NameValueCollection(), true, saveddir);
                    // When customlayouts is absent, a layout marked as a custom user model is
                    // merged onto the current page. In every other case pp1 first drops its mask
                    // and display layers and its children, and takes the loaded page size.
                    if (App.FeatureIsPresent("customlayouts") || !(bool)p.GetValue(PhotoPage.IsCustomUserModelProperty))
                    {
                        pp1.LayerDisplayPersistent = null;
                        pp1.SetDisplayLayer(null);
                        pp1.LayerMask = null;
                        pp1.PageSizeCentimeters = p.PageSizeCentimeters;
                        pp1.Children.Clear();
                    }
                    // Each element is removed from p before it is added to pp1, because a WPF
                    // element can have only one logical parent.
                    while (p.Children.Count > 0)
                    {
                        UIElement el = p.Children[0];
                        p.Children.Remove(el);
                        pp1.Children.Add(el);
                    }
                    if (Directory.Exists(saveddir))
                    {
                        // If the linked files include display_mask.png, it becomes the display
                        // layer. Freezing the bitmap makes it immutable and usable from other
                        // threads.
                        if (File.Exists(saveddir + "\\display_mask.png"))
                        {
                            BitmapImage img = new BitmapImage();
                            img.BeginInit();
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.UriSource = new Uri(saveddir + "\\display_mask.png", UriKind.RelativeOrAbsolute);
                            img.EndInit();

                            if (img.CanFreeze)
                                img.Freeze();

                            pp1.SetDisplayLayer(img);
                        }
                    }

                    pp1.selectObject(null);
                    ppContainer.ZoomValue = 0.98;
                    ppContainer.ZoomValue = 1;


                    pp1.InvalidateArrange();
                    pp1.UpdateLayout();
                    pp1.InvalidateMeasure();

                    // With the withtext feature, each opened layout gets a new centered text box,
                    // made bold under boldtext. The text is deselected around the weight change
                    // and then selected again.
                    if (App.FeatureIsPresent("withtext"))
                    {
                        AggiungiTesto_Click(AggiungiTesto, new RoutedEventArgs());
                        if (App.FeatureIsPresent("boldtext"))
                        {
                            if (
                                    pp1.SelectedObjects.Count > 0
                                )
                            {
                                if (
                                        typeof(TextBlock) == pp1.SelectedObjects[0].GetType()
                                    )
                                {
                                    TextBlock txtApp = (TextBlock)pp1.SelectedObjects[0];
                                    pp1.selectObject(null);
                                    txtApp.FontWeight = FontWeights.Bold;
                                    pp1.selectObject(txtApp, false);
                                }
                            }
                        }
                        // currentEditObjectTab was set when the new text was selected. Focusing
                        // its TextBox is queued at Input priority, so it runs after this handler
                        // returns, with the text preselected so typing replaces it.
                        if (this.currentEditObjectTab != null && this.currentEditObjectTab.Content!=null)
                        {
                            currentEditObjectTab.Focus();
                            if (typeof(TextPanel) == currentEditObjectTab.Content.GetType())
                            {
                                TextPanel tp = (TextPanel)currentEditObjectTab.Content;
                                tp.textBox.SelectAll();
                                tp.textBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                                       new ThreadStart(() =>
                                       {
                                           tp.textBox.Focus();
                                           System.Windows.Input.FocusManager.SetFocusedElement(tp.textBox, tp.textBox);
                                       }));
                            }
                        }
                    }
                    SostituisciFoto.IsEnabled = false;
                    RuotaFoto90.IsEnabled = false;
                }
                catch (Exception)
                {
                }
            }
            catch { }
        }
        // ----------------------------------- AGGIUNGERE FOTO -----------------------------------
        string _lastOpenDir = "";
        /// <summary>
        /// Adds a picture to pp1, or opens a .cld layout when one is chosen. A PSD file is first
        /// flattened to a PNG in SettingsManager.TempDir, and that PNG is added instead.
        /// </summary>
        private void AggiungiFoto_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = translator.GetString("FILE_TYPE_NAME") + " (*.jpg;*.jpeg;*.png;*.tif;*.psd;*.cld)|*.jpg;*.jpeg;*.png;*.tif*;*.psd;*.cld|jpeg (*.jpg;*.jpeg)|*.jpg;*.jpeg|tiff (*.tif)|*.tif*|photoshop (*.psd)|*.psd|png (*.png)|*.png|Composer Layout Document (*.cld)|*.cld";
            dialog.InitialDirectory = _lastOpenDir;
            dialog.DefaultExt = "*.jpg;*.tif*;*.jpeg;*.psd;*.png;*.cld";
            dialog.Multiselect = false;
            if (dialog.ShowDialog() == true)
            {
                // Remembers the chosen folder for the next open dialog of this handler.
                _lastOpenDir = Path.GetDirectoryName(dialog.FileName);

                if (Path.GetExtension(dialog.FileName).ToLower() == ".cld")
                {
                    LoadAdvancedLayout(dialog.FileName);
                }
                else
                {
                    if (Path.GetExtension(dialog.FileName).ToLower() == ".psd")
                    {
                        try
                        {
                            dynamic psdFile = new Photoshop.PsdFile(dialog.FileName);
                            System.Drawing.Bitmap b = psdFile.CompositImage.Clone();
                            // The temporary name carries the current time to the second, so
                            // 14:03:27 gives temp_psd_image_140327.png.
                            string newFile = SettingsManager.TempDir + "\\temp_psd_image_" + System.DateTime.Now.ToString("HHmmss") + ".png";
                            b.Save(newFile, System.Drawing.Imaging.ImageFormat.Png);
                            psdFile.Dispose();
                            psdFile = null;
                            b.Dispose();
                            b = null;
                            dialog.FileName = newFile;
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Unable to load PSD file!", "", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                        }
                    }
                    FrameworkElement f = null;
                        
                    

                    if (f != null)
                    {
                        pp1.ReplaceImage(dialog.FileName, f, false);
                        f.Visibility = Visibility.Visible;
                        PhotoPage.SetIsPartOfTemplate(f, false);
                    }
                    else
                    {
                        
                        System.Windows.Controls.Grid panel = null;
                        pp1.AddImage(dialog.FileName, out panel);

                        // The new panel is fitted inside the page, keeping the picture's aspect,
                        // and centered. On a 600 by 400 page, a 2000 by 3000 picture gets height
                        // 400 and width 400 * 2000/3000 ≈ 266.7, which fits, so Left is (600 -
                        // 266.7)/2 ≈ 166.7 and Top is 0. A 3000 by 1000 picture would be 1200
                        // wide, so its width drops to 600 and its height becomes 200.
                        if (panel != null)
                        {
                            PhotoPage.SetLockResizeStretch(panel, true);
                            Image im = panel.Children[0] as Image;
                            panel.Height = pp1.Height;
                            panel.Width = panel.Height * (im.Source.Width / im.Source.Height);

                            if (panel.Width > pp1.Width)
                            {
                                panel.Width = pp1.Width;
                                panel.Height = panel.Width * (im.Source.Height / im.Source.Width);
                            }

                            im.Width = panel.Width;
                            im.Height = panel.Height;

                            System.Windows.Controls.Canvas.SetLeft(panel, (pp1.Width - panel.Width) / 2);
                            System.Windows.Controls.Canvas.SetTop(panel, (pp1.Height - panel.Height) / 2);
                            pp1.InvalidateArrange();
                            pp1.InvalidateVisual();
                        }
                    }
                    

                    
                    try
                    {
                        
                    }
                    catch (Exception)
                    {
                    }
                
                }
            }
        }

        private void ppContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the page selection when a click lands on an element whose visual parent is
            // named RightSideComposerPanel. dynamic reads Name from a parent of unknown type; a
            // parent without Name throws, and the catch ignores it.
            System.Windows.IInputElement ii = this.InputHitTest(e.GetPosition(this));
            if (ii != null)
            {
                try
                {
                    dynamic parent = System.Windows.Media.VisualTreeHelper.GetParent((DependencyObject)ii);
                    if (parent != null)
                    {
                        if (parent.Name=="RightSideComposerPanel")
                        {
                            pp1.selectObject(null);
                        }
                    }
                }catch{

                }
            }
        }


        private void ClipartList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Adds the clip art's mask image as a new panel on pp1 and brings the clip art tab
            // forward. Nothing happens without a selection or a mask.
            if (ClipartList.SelectedIndex > -1)
            {
                GraphicsElement ge = (GraphicsElement)ClipartList.SelectedItem;
                if (ge.Mask != null)
                {
                    System.Windows.Controls.Grid panel = null;
                    pp1.AddImage(ge.Mask, out panel);
                    ClipartTab.IsSelected = true;
                }
            }
        }
        private void TemplateList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Replaces the whole page with a template image. The page size is derived from the
            // bitmap's pixels and DPI, and all children and layers are removed. The image panel,
            // marked as part of the template, then fills the page.
            if (TemplateList.SelectedIndex > -1)
            {
                TemplatesElement ge = (TemplatesElement)TemplateList.SelectedItem;
                if (ge.Mask != null)
                {
                    

                    System.Windows.Controls.Grid panel = null;
                    BitmapSource bm = ge.Mask;
                    // Centimeters are pixels * 2.54 / (DPI + 1), so a 3000 by 2000 pixel bitmap at
                    // 300 DPI gives 3000 * 2.54 / 301 ≈ 25.3 by 16.9.
                    pp1.PageSizeCentimeters = new Size(bm.PixelWidth * 2.54 / (bm.DpiX + 1), bm.PixelHeight * 2.54 / (bm.DpiY + 1));
                    pp1.Children.Clear();
                    pp1.LayerDisplayPersistent = null;
                    pp1.LayerMask = null;
                    pp1.SetDisplayLayer(null);

                    pp1.AddImage(ge.Mask, out panel);
                    PhotoPage.SetIsPartOfTemplate(panel, true);
                    panel.Width = pp1.Width;
                    panel.Height = pp1.Height;

                    PhotoPage.ResetImagePos((Image)(panel.Children[0]), panel);
                    pp1.InvalidateArrange();
                    pp1.UpdateLayout();
                    ppContainer.ZoomValue = 0.01;
                    ppContainer.ZoomValue = 0.98;
                    pp1.Background = MainWindow.GetBackground(pp1);

                    pp1.LayerMask = null;
                    pp1.UpdateLayout();
                    TemplateTab.IsSelected = true;

                    // The page no longer comes from a product, so later job file names, receipt
                    // lookups and the save dialog's default name use an empty product name.
                    _currentProductName = "";
                }
            }
        }

        
        
        /// <summary>
        /// Builds the edit panel for the first selected object, matched by exact runtime type. A
        /// Grid (a picture panel) gets a PhotoPanel and enables replace and rotate; a TextBlock
        /// gets a TextPanel. With nothing selected, the edit tab is hidden and the clip art tab is
        /// shown. currentEditObjectTab is updated in every case.
        /// </summary>
        private void pp1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            EditObjectTab.IsSelected = true;
            EditObjectTab.Content = null;
            if (pp1.SelectedObjects.Count > 0)
            {
                if (pp1.SelectedObjects[0].GetType() == typeof(Grid))
                {
                    PhotoPanel pp = new PhotoPanel(this.pp1, pp1.SelectedObjects[0]);
                    EditObjectTab.Content = pp;
                }
                if (pp1.SelectedObjects[0].GetType() == typeof(TextBlock))
                {
                    TextPanel pp = new TextPanel(pp1.SelectedObjects[0] as TextBlock);
                    EditObjectTab.Content = pp;
                }

                if (pp1.SelectedObjects[0].GetType() == typeof(Grid))
                {
                    SostituisciFoto.IsEnabled = true;
                    RuotaFoto90.IsEnabled = true;
                }
                else
                {
                    SostituisciFoto.IsEnabled = false;
                    RuotaFoto90.IsEnabled = false;
                }
                EditObjectTab.Visibility = System.Windows.Visibility.Visible;
                EditObjectTab.IsSelected = true;
            }
            else
            {
                SostituisciFoto.IsEnabled = false;
                RuotaFoto90.IsEnabled = false;
                EditObjectTab.Visibility = System.Windows.Visibility.Collapsed;
                ClipartTab.IsSelected = true;
            }
            currentEditObjectTab = EditObjectTab;
        }

        private void ZoomPlus_Click(object sender, RoutedEventArgs e)
        {
            // Button zoom moves in steps of 0.02, twice the Ctrl+wheel step.
            ppContainer.ZoomValue += 0.02;
        }
        private void ZoomMinus_Click(object sender, RoutedEventArgs e)
        {
            ppContainer.ZoomValue -= 0.02;
        }


        /// <summary>
        /// Last folder used by the save dialog of SalvaPreferito_Click.
        /// </summary>
        private string _lastsaveModelDir = "";
        // Copie da mettere in coda con il prossimo "Metti in coda"
        private int _copieInCoda = 1;
        // ------------------------------- METTERE IN CODA -----------------------------
        private void MettereInCoda_Click(object sender, RoutedEventArgs e)
        {
            // The copy count is read and reset to 1 at once, so a later plain click queues a
            // single copy even if this run ends early. The output is a JPEG named by time and
            // product, such as 14_03_27__Poster.
            int copie = _copieInCoda;
            _copieInCoda = 1;
            string file = DateTime.Now.ToString("HH_mm_ss") + "__" + _currentProductName;
            if (MessageBox.Show(translator.GetString("Vuoi salvare la lavorazione?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                // When saving, the dialog starts in a folder under the archive named by today's
                // date in yyyy-MM-dd form, created if missing. Otherwise the JPEG goes to the temp
                // folder.
                if (!Directory.Exists(ArchiveManager.archiveDir + DateTime.Now.ToString("yyyy-MM-dd"))) {
                    Directory.CreateDirectory(ArchiveManager.archiveDir + DateTime.Now.ToString("yyyy-MM-dd"));
                }
                dlg.InitialDirectory = ArchiveManager.archiveDir + DateTime.Now.ToString("yyyy-MM-dd");

                dlg.Filter = "JPEG File|*.jpg";
                dlg.DefaultExt = "*.jpg";
                dlg.FileName = file;
                Nullable<bool> result = dlg.ShowDialog();

                // Cancelling the save dialog abandons the whole operation before the overlay is
                // shown.
                if (result == true)
                {
                    file = dlg.FileName;
                }
                else return;
            }
            else
            {
                
                file = SettingsManager.TempDir + "\\" + file + ".jpg";
            }
            WaitMessageText = "Sto lavorando";
            WaitMessageText2 = "Composizione lavoro";
            IsBusy = true;
            // Rendering must run on pp1's thread, so the worker calls back through
            // Dispatcher.Invoke at ApplicationIdle priority. Only the file writing happens on the
            // worker thread.
            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += new DoWorkEventHandler((s, w) =>
            {
                System.Windows.Size newSize = new System.Windows.Size(0,0);
                MemoryStream ms = null;
                ms = pp1.Dispatcher.Invoke<MemoryStream>(() =>
                    {
                        lock (pp1)
                        {
                            return pp1.RenderPage(pp1.OutputDPI, 90, pp1.PageSizeCentimeters.Height, true, "", ref newSize, false, false);
                        }
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                // The output path arrives as the worker argument. Result is set only when the file
                // exists after writing.
                string fileout = (string)w.Argument;
                FileStream fileStream = new FileStream(fileout, FileMode.Create);
                ms.Seek(0, SeekOrigin.Begin);
                ms.CopyTo(fileStream);
                fileStream.Close();
                ms.Close();
                ms.Dispose();
                fileStream.Dispose();
                if (System.IO.File.Exists(fileout))
                {
                    w.Result = fileout;
                }
            });
            // RunWorkerCompleted runs on the UI thread. If DoWork threw, reading Result rethrows,
            // the catch swallows it and nothing is queued. Otherwise the JPEG is queued once per
            // copy, so three times when 3 was entered through MettereInCodaCopieMultiple_Click,
            // and the receipt dialog follows. The finally block hides the overlay in every case.
            bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, wo) =>
            {
                try
                {
                    IsBusy = true;
                    string filef = (string)wo.Result;
                    for (int i = 0; i < copie; i++) MettiInCoda(filef);
                    (s as BackgroundWorker).Dispose();

                    GC.Collect();
                    DoPrintRicevuta();

                    IsBusy = false;
                }catch(Exception){

                }
                finally
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        IsBusy = false;
                    }));
                }
            });
            bg.RunWorkerAsync(file);
        }

        /// <summary>
        /// Shows the receipt dialog only when the default receipt model is enabled. The price list
        /// entry is looked up by the file-name part of the current product name, or by an empty
        /// name when useCurrentProduct is false. An unknown product falls back to a zero-priced
        /// entry. On OK the total is parsed as currency in the current culture and printed with the
        /// quantity, a second time when double copy is checked. That choice is saved into the
        /// default model.
        /// </summary>
        private void DoPrintRicevuta(bool useCurrentProduct = true)
        {
            if (RicevutaManager.defaultModel.abilitato)
            {
                StampaRicevuta x = new StampaRicevuta();
                ListinoProdotto l = RicevutaManager.GetProduct(Path.GetFileNameWithoutExtension(useCurrentProduct ? _currentProductName : ""), 1);
                x.doppiaCopia.IsChecked = RicevutaManager.defaultModel.doppiaCopia;
                if (l != null)
                {
                    StampaRicevuta.mdl = l;
                }
                else
                {
                    StampaRicevuta.mdl = new ListinoProdotto("*****", 0, "");
                }
                x.Owner = this;
                if (x.ShowDialog() == true)
                {
                    StampaRicevuta.mdl.basePrice = double.Parse(x.totale.Text, System.Globalization.NumberStyles.Currency);
                    RicevutaManager.StampaRicevuta(RicevutaManager.defaultModel.stampante, RicevutaManager.defaultModel, StampaRicevuta.mdl, int.Parse(x.qta.Text));
                    if (x.doppiaCopia.IsChecked == true)
                    {
                        RicevutaManager.StampaRicevuta(RicevutaManager.defaultModel.stampante, RicevutaManager.defaultModel, StampaRicevuta.mdl, int.Parse(x.qta.Text));
                    }
                    RicevutaManager.defaultModel.doppiaCopia = (bool)x.doppiaCopia.IsChecked;
                    RicevutaManager.SetModello(RicevutaManager.defaultModel, "default");
                }
            }
        }


        //--------------------------------------------------------------------------------------------
        //--------------------TAVOLO MONTAGGIO --------------------------------------------------------
        //--------------------------------------------------------------------------------------------


        private void TavMontaggio_Ridimensiona(object sender, RoutedEventArgs e)
        {
            // Resizes one working table item to a size typed in real units; scale is the table
            // width over the sheet width. If the typed shape and the picture differ in
            // orientation, width and height are swapped. Typing 10 wide by 15 high for a 3000 by
            // 2000 picture at scale 30 gives 300 by 450, swapped to 450 by 300, with a real size
            // of 15 by 10.
            SheetFormat f = (SheetFormat)paperSelector.SelectedItem;
            ImageItem im = findImageItem(sender);
            Ridimensiona r = new Ridimensiona();
            r.Owner = this;
            r.larghezza.Text = ImageItem.GetRealWidth(im).ToString();
            r.altezza.Text = ImageItem.GetRealHeight(im).ToString();
            if (r.ShowDialog() == true)
            {
                ImageItem.SetRealWidth(im, double.Parse(r.larghezza.Text));
                ImageItem.SetRealHeight(im, double.Parse(r.altezza.Text));

                double originalRatio = double.Parse(r.altezza.Text) / double.Parse(r.larghezza.Text);
                double currentRatio = im.imageSource.Height / im.imageSource.Width;

                double scale = CurrentWorkingTable.Width / f.Width;
                im.Height = double.Parse(r.altezza.Text) * scale;
                im.Width = double.Parse(r.larghezza.Text) * scale;
                if ((originalRatio > 1 && currentRatio < 1) || (originalRatio < 1 && currentRatio > 1))
                {
                    double tmp = im.Width;
                    im.Width = im.Height;
                    im.Height = tmp;
                    ImageItem.SetRealWidth(im, double.Parse(r.altezza.Text));
                    ImageItem.SetRealHeight(im, double.Parse(r.larghezza.Text));
                }
                // The arrangement below sizes the item from these, as the file's loading sets them
                im.rotatedHeight = im.Width;
                im.rotatedWidth = im.Height;
                im.InvalidateArrange();
                im.InvalidateMeasure();
                im.InvalidateVisual();
                // Repacking afterwards lets OptimizeWorkingTable choose the final orientation from
                // the rotated sizes just set.
                this.Dispatcher?.Invoke(new Action(() =>
                {
                    OptimizeWorkingTable();
                }));
            }
        }

        private void TavMontaggio_CalcolaCOnsumoSingolo(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(translator.GetString("Disponibile nella prossima versione."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
        }

        private void CalculateInkConsumption(string file)
        {
            double c = 0;
            double y = 0;
            double m = 0;
            double k = 0;
            double total = 0;
            Utility.CalculateInkCoverage(file, ref c, ref y, ref m, ref k, ref total);

        }

        private void TavMontaggio_Duplica(object sender, RoutedEventArgs e)
        {
            // Inserts as many copies as typed in the dialog, each placed before the original and
            // sharing its context menu, source file and rotation, then repacks the table. The
            // repack also runs when the dialog is cancelled.
            ImageItem im = findImageItem(sender);
            Duplica r = new Duplica();
            r.Owner = this;

            if (r.ShowDialog() == true)
            {
                for (int i = 1; i <= int.Parse(r.copie.Text); i++)
                {
                    ImageItem x = new ImageItem();
                    (im.Parent as Canvas).Children.Insert(CurrentWorkingTable.Children.IndexOf(im), x);
                    
                    x.ContextMenu = im.ContextMenu;
                    x.folioHeight = im.folioHeight;
                    x.SourceFile = im.SourceFile;
                    x.rotationAngle = im.rotationAngle;
                }
            }
            OptimizeWorkingTable();
        }

        private void TavMontaggio_Cancella(object sender, RoutedEventArgs e)
        {
            // Removes the right-clicked item after confirmation and repacks the remaining ones.
            ImageItem im = findImageItem(sender);
            if (MessageBox.Show(translator.GetString("Vuoi veramente cancellare questa immagine?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                (im?.Parent as Canvas).Children.Remove(im);
                OptimizeWorkingTable();
            }
        }
        /// <summary>
        /// Context menu clicks reach these handlers with the MenuItem as sender. Its parent
        /// ContextMenu's PlacementTarget is the ImageItem that was right-clicked. Any other sender
        /// gives null.
        /// </summary>
        private ImageItem findImageItem(object sender)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                ContextMenu cm = mi.Parent as ContextMenu;
                if (cm != null)
                {
                    return cm.PlacementTarget as ImageItem;
                }
            }
            return null;
        }

        private void TavMontaggio_Ruota(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(translator.GetString("Funzione non ancora implementata."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
        }

        /// <summary>
        /// Replaces the picture in the selected panel with a chosen file, converting a PSD as
        /// AggiungiFoto_Click does. It then fits and centers the panel on the page with the same
        /// arithmetic and clears the image margin. With no selection, or a selection that is not a
        /// Grid, the index or cast throws, and the catch leaves the page unchanged.
        /// </summary>
        private void SostituisciFoto_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = translator.GetString("FILE_TYPE_NAME") + " (*.jpg;*.jpeg;*.png;*.tif;*.psd)|*.jpg;*.jpeg;*.png;*.tif*;*.psd|jpeg (*.jpg;*.jpeg)|*.jpg;*.jpeg|tiff (*.tif)|*.tif*|photoshop (*.psd)|*.psd|png (*.png)|*.png";
            dialog.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.DefaultExt = "*.jpg;*.tif*;*.jpeg;*.psd;*.png";
            dialog.Multiselect = false;
            if (dialog.ShowDialog() == true)
            {
                if (Path.GetExtension(dialog.FileName).ToLower() == ".psd")
                {
                    try
                    {
                        dynamic psdFile = new Photoshop.PsdFile(dialog.FileName);
                        System.Drawing.Bitmap b = psdFile.CompositImage.Clone();
                        string newFile = SettingsManager.TempDir + "\\temp_psd_image_" + System.DateTime.Now.ToString("HHmmss") + ".png";
                        b.Save(newFile, System.Drawing.Imaging.ImageFormat.Png);
                        psdFile.Dispose();
                        psdFile = null;
                        b.Dispose();
                        b = null;
                        dialog.FileName = newFile;
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Unable to load PSD file!", "", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    }
                }
                try
                {
                    System.Windows.Controls.Grid g = (System.Windows.Controls.Grid)pp1.SelectedObjects[0];
                    pp1.ReplaceImage(dialog.FileName, pp1.SelectedObjects[0], false);
                        
                    if (g != null)
                    {
                        System.Windows.Controls.Grid panel = g;
                        PhotoPage.SetLockResizeStretch(panel, true);
                        Image im = panel.Children[0] as Image;
                        panel.Height = pp1.Height;
                        panel.Width = panel.Height * (im.Source.Width / im.Source.Height);

                        if (panel.Width > pp1.Width)
                        {
                            panel.Width = pp1.Width;
                            panel.Height = panel.Width * (im.Source.Height / im.Source.Width);
                        }

                        im.Width = panel.Width;
                        im.Height = panel.Height;
                        im.Margin = new System.Windows.Thickness(0);

                        System.Windows.Controls.Canvas.SetLeft(panel, (pp1.Width - panel.Width) / 2);
                        System.Windows.Controls.Canvas.SetTop(panel, (pp1.Height - panel.Height) / 2);
                        panel.InvalidateArrange();
                        im.InvalidateArrange();
                        im.InvalidateMeasure();
                        panel.InvalidateMeasure();
                        pp1.InvalidateArrange();
                        pp1.InvalidateVisual();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void LayoutList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A product with an existing cldFile opens as an archive, and its list name then
            // replaces the file-based name LoadAdvancedLayout set. Any other product opens as a
            // mask layout.
            if (LayoutList.SelectedItem != null)
            {
                try
                {
                    LayoutProduct lp = LayoutList.SelectedItem as LayoutProduct;
                    if (lp != null)
                    {
                        if (lp.cldFile != null && File.Exists(lp.cldFile))
                        {
                            LoadAdvancedLayout(lp.cldFile);
                            _currentProductName = lp.Name;
                        }
                        else
                        {
                            LoadProductLayout(lp);
                        }
                    }
                }
                catch { }
            }
        }

        

        //--------------------------------------------
        private void RuotaFoto90_Click(object sender, RoutedEventArgs e)
        {
            // Rotation applies only when exactly one object is selected.
            if (pp1.SelectedObjects.Count == 1)
            {
                pp1.Rotate90(pp1.SelectedObjects[0]);
            }
        }

        /// <summary>
        /// Adds a centered text block sized to its text, selects it, and draws it above other
        /// children with ZIndex 65535.
        /// </summary>
        private void AggiungiTesto_Click(object sender, RoutedEventArgs e)
        {
            pp1.selectObject(null);
            TextBlock t = new TextBlock();
            // Font size 14 is mapped through the inverse of pp1's LayoutTransform, so the text
            // looks about 14 on screen at the current scale. With a scale of 0.5, the inverse
            // doubles it and the font size becomes 28.
            t.FontSize = Convert.ToInt32(pp1.LayoutTransform.Inverse.Transform(new System.Windows.Point(14, 0)).X);

            // Uses the first system font when sorted by its Source name.
            CollectionViewSource view = new CollectionViewSource();
            view.Source = System.Windows.Media.Fonts.SystemFontFamilies;
            view.SortDescriptions.Add(new SortDescription("Source", ListSortDirection.Ascending));
            view.View.MoveCurrentToFirst();
            t.FontFamily = view.View.CurrentItem as System.Windows.Media.FontFamily;
            
            t.TextAlignment = TextAlignment.Center;
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Text = translator?.GetString("Nuova casella di testo");
            System.Windows.Size textSize = GetFontSize(t.Text, t.FontFamily, t.FontWeight, t.FontStyle, t.FontSize);
            t.Width = textSize.Width;
            t.Height = textSize.Height;
            Canvas.SetLeft(t, (pp1.Width - t.Width) / 2);
            Canvas.SetTop(t, (pp1.Height - t.Height) / 2);
            // Keeps the TextPanel's size control in step with the font size whenever the block
            // resizes, as long as a TextPanel is being shown.
            t.SizeChanged += new SizeChangedEventHandler((s, sr) =>
                {
                    try{
                    if (currentEditObjectTab?.Content?.GetType() == typeof(TextPanel))
                    {
                        (currentEditObjectTab.Content as TextPanel).fontsize.Value = (int)(s as TextBlock).FontSize;
                    }
                    }catch{}
                });
            pp1.Children.Add(t);
            PhotoPage.SetLockResizeStretch(t, true);
            pp1.selectObject(t);
            Panel.SetZIndex(t, 65535);

            
        }

        /// <summary>
        /// Measures the text with FormattedText and adds 10 to the width and 3 to the height as
        /// padding, so a measured 120 by 19 gives 130 by 22.
        /// </summary>
        private System.Windows.Size GetFontSize(string txt, System.Windows.Media.FontFamily fnt, FontWeight fw, FontStyle fs, double fsz)
        {
            System.Windows.Size x = new System.Windows.Size();
            dynamic y = new FormattedText(txt, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(fnt, fs, fw, FontStretches.Normal), fsz, System.Windows.Media.Brushes.Black);
            x.Width = y.Width + 10;
            x.Height = y.Height + 3;
            return x;
        }

        private void NuovoDocumento_Click(object sender, RoutedEventArgs e)
        {
            // The dialog shows the current page size rounded to two decimals and the output DPI.
            // On OK, this handler only clears the product name.
            NuovoDocumento r = new NuovoDocumento();
            r.altezza.Text = Math.Round(pp1.PageSizeCentimeters.Height, 2).ToString();
            r.larghezza.Text = Math.Round(pp1.PageSizeCentimeters.Width, 2).ToString();
            r.dpi.Text = pp1.OutputDPI.ToString();
            r.Owner = this;
            if (r.ShowDialog() == true)
            {
                _currentProductName = "";
            }
                
        }
        

        public event PropertyChangedEventHandler PropertyChanged;


        private void WorkingTableZoomControl_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The tooltip shows the zoom as a whole percentage, so 0.753 reads Zoom 75%.
            CurrentWorkingTable.LayoutTransform = new ScaleTransform(e.NewValue, e.NewValue);
            RulerScrollViewer.SetZoomFactor(WorkingTableContainer, e.NewValue);
            WorkingTableZoomControl.ToolTip = "Zoom " + Math.Round(e.NewValue * 100, 0) + "%";
        }

        /// <summary>
        /// True only between MouseEnter and MouseLeave on the working table, so the coordinate
        /// readout and ruler marks follow the mouse only inside it.
        /// </summary>
        bool updateCoordinates = false;
        private void CurrentWorkingTable_MouseMove(object sender, MouseEventArgs e)
        {
            if (updateCoordinates)
            {
                // The position is divided by the ruler values and rounded to two decimals for the
                // readout, and the ruler marks take the raw position.
                Point p = e.GetPosition(CurrentWorkingTable);
                double actualX = Math.Round((p.X / RulerScrollViewer.GetRulerHorizontalCentimeters(WorkingTableContainer)), 2);
                double actualY = Math.Round((p.Y / RulerScrollViewer.GetRulerVerticalCentimeters(WorkingTableContainer)), 2);
                txtCoordinates.Text = "X: " + actualX + "  Y: " + actualY + "  (cm)";
                RulerScrollViewer.SetXMark(WorkingTableContainer, p.X);
                RulerScrollViewer.SetYMark(WorkingTableContainer, p.Y);
            }
        }

        private void CurrentWorkingTable_MouseLeave(object sender, MouseEventArgs e)
        {
            updateCoordinates = false;
            txtCoordinates.Text = "X: -  Y: -  (cm)";
            RulerScrollViewer.SetXMark(WorkingTableContainer, 0);
            RulerScrollViewer.SetYMark(WorkingTableContainer, 0);
        }

        private void CurrentWorkingTable_MouseEnter(object sender, MouseEventArgs e)
        {
            updateCoordinates = true;
        }

        private void imgZoomMinus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The working table zoom moves in steps of 0.1 through the slider, which then runs
            // WorkingTableZoomControl_ValueChanged.
            this.WorkingTableZoomControl.Value -= 0.1;
        }

        private void imgZoomPlus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.WorkingTableZoomControl.Value += 0.1;
        }

        private void TavMontaggioCancellaTutti_Click(object sender, RoutedEventArgs e)
        {
            // Clears every item from the table after confirmation; print queues are not affected.
            if (MessageBox.Show(translator.GetString("Sicuro di voler cancellare tutti i lavori in coda?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                CurrentWorkingTable.Children.Clear();
            }
        }


        /// <summary>
        /// Packs the items of the working table, or of overrideCanvas using overrideFolio, onto
        /// sheets with MaxRectsBinPack and positions them. Margins use the same factor 30 as item
        /// sizes, so a left margin of 0.5 becomes 15. Each requested rectangle includes left plus
        /// right and top plus bottom margins, and the item sits inside it offset by the left and
        /// top margin. Any exception, including no selected sheet, ends the pass silently.
        /// </summary>
        public void OptimizeWorkingTable(SheetFormat overrideFolio = null, RulerCanvas overrideCanvas = null, bool horizontal = false)
        {
            try
            {
                SheetFormat f = overrideFolio != null ? overrideFolio : paperSelector.SelectedItem as SheetFormat;

                //----------- Margini -----------
                int spacing = (int)(f.leftMargin * 30);
                int topSpacing = (int)(f.topMargin * 30);
                int rightSpacing = (int)(f.rightMargin * 30);
                int bottomSpacing = (int)(f.bottomMargin * 30);
                //---------------------

                RulerCanvas selectedCanvas = overrideCanvas != null ? overrideCanvas : this.CurrentWorkingTable;
                //---- TIPO DI PACKING ----
                MaxRectsBinPack.FreeRectChoiceHeuristic packingMode = MaxRectsBinPack.FreeRectChoiceHeuristic.RectBestAreaFit;
                // Best area fit is the default and best short side fit is used when the sheet has
                // no height limit. Best long side fit applies whenever horizontal is set and
                // overrides both; in this window only the contact sheet passes horizontal.
                if (f.HeightLimit == 0)
                {
                    packingMode = MaxRectsBinPack.FreeRectChoiceHeuristic.RectBestShortSideFit;
                }

                if (horizontal)
                {
                    packingMode = MaxRectsBinPack.FreeRectChoiceHeuristic.RectBestLongSideFit;
                }

                // HeightLimit uses the same factor, so a limit of 100 becomes 3000 table units.
                MaxRectsBinPack m = new MaxRectsBinPack((int)selectedCanvas.Width, (int)selectedCanvas.Height, true, (int)(f.HeightLimit * 30));

                DisableCanvasWarning();
                foreach (ImageItem fe in selectedCanvas.Children)
                {
                    // Items with zero width or height are skipped and keep their position.
                    if (fe.Width > 0 && fe.Height > 0)
                    {
                        bool isVertical = false;
                        PageRect pr = m.Insert((int)fe.Width + spacing + rightSpacing, (int)fe.Height + topSpacing + bottomSpacing, packingMode);
                        // A zero-height result means the item fits nowhere. It keeps its old
                        // position and the canvas warning is shown.
                        if (pr.Height > 0)
                        {
                            float tavoloRatio = pr.Width / pr.Height;
                            double currentRatio = ImageItem.GetRealWidth(fe) / ImageItem.GetRealHeight(fe);

                            // The item is turned 90 degrees when the placed rectangle and its real
                            // size lean opposite ways. An item sized 300 by 200 by Ridimensiona
                            // has rotatedHeight 300 and rotatedWidth 200. Unturned it stays 300 by
                            // 200; turned it becomes 200 by 300 with a rotated bitmap. A ratio of
                            // exactly 1 on either side never turns it.
                            if ((tavoloRatio > 1 && currentRatio < 1) || (tavoloRatio < 1 && currentRatio > 1))
                            {
                                isVertical = true;
                            }
                            if (isVertical)
                            {
                                fe.rotationAngle = 90;
                                fe.Width = fe.rotatedWidth;
                                fe.Height = fe.rotatedHeight;
                            }
                            else
                            {
                                fe.rotationAngle = 0;
                                fe.Width = fe.rotatedHeight;
                                fe.Height = fe.rotatedWidth;
                            }
                            if (fe.rotationAngle != 0)
                            {
                                fe.Source = new TransformedBitmap(fe.imageSource, new RotateTransform(fe.rotationAngle));
                            }
                            if (fe.rotationAngle == 0) fe.Source = fe.imageSource;
                            // PageNumber records which sheet the packer chose, and Button_Click
                            // copies it into the job.
                            fe.PageNumber = pr.PageNumber;
                            Canvas.SetLeft(fe, pr.X + spacing);
                            Canvas.SetTop(fe, pr.Y + topSpacing);
                        }
                        else
                        {
                            EnableCanvasWarning("Ci sono alcune immagini più grandi del tavolo di lavoro.");
                        }
                    }
                }
                GC.Collect();
                GC.WaitForFullGCComplete();
            }
            catch { }
        }

        




        private void TavMontaggioDisponi_Click(object sender, RoutedEventArgs e)
        {
            // Packs the table only after the user confirms.
            if (MessageBox.Show(translator.GetString("Vuoi disporre automaticamente i lavori?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { 
                OptimizeWorkingTable();
            }
        }

        private void TavMontaggioConsumo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(translator.GetString("Disponibile nella prossima versione."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
        }

        /// <summary>
        /// Resizes the table to the sheet at 30 table units per sheet unit, so a 21 by 30 sheet
        /// gives 630 by 900. The zoom fits the width into the container minus 60: a 1290 wide
        /// container shows it at 1230/630 ≈ 1.95. Every item goes back to rotation 0 and its real
        /// size before repacking.
        /// </summary>
        private void paperSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                SheetFormat f = (SheetFormat)e.AddedItems[0];
                if (f != null)
                {
                    CurrentWorkingTable.Width = f.Width * 30;
                    CurrentWorkingTable.Height = f.Height * 30;
                    CurrentWorkingTable.heightLimit = f.HeightLimit;
                    CurrentWorkingTable.Margin = new Thickness(0, 0, 20, 20);

                    WorkingTableZoomControl.Value = (WorkingTableContainer.ActualWidth - 60) / CurrentWorkingTable.Width;
                    foreach (ImageItem im in CurrentWorkingTable.Children)
                    {
                        im.rotationAngle = 0;
                        im.Height = ImageItem.GetRealHeight(im) * 30;
                        im.Width = ImageItem.GetRealWidth(im) * 30;
                    }
                    WorkingTableContainer.ScrollToTop();
                    OptimizeWorkingTable();
                }
            }
        }

        //-----------------

        //--------------- PROFILI COLORE E CODE DI STAMPA ---------------
        private void ImportaProfilo_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user choose which color profiles to import for the printer driver of the
            // selected queue. The dialog lists profiles already loaded for the driver as checked,
            // then suggested profiles whose file names are not listed yet as unchecked. Without a
            // DriverName the list is empty and driverName stays empty.
            CodaStampa coda = (CodaStampa)CodediStampa.SelectedItem;
            GarvaNex.Finestre.ImportaProfilo dlg = new GarvaNex.Finestre.ImportaProfilo();
            string printerName = coda.StampanteAssociata;
            dlg.printerName.Text = printerName;
            Dictionary<string, string> info = new Dictionary<string, string>();
            PrinterManager.PrinterInfo(printerName, ref info);
            List<GarvaNex.Finestre.CheckedListItem> profiles = new List<GarvaNex.Finestre.CheckedListItem>();
            string driverName = "";
            if (info.ContainsKey("DriverName"))
            {
                driverName = info["DriverName"];
                List<string> suggested = PrinterManager.GetSuggestedColorProfiles(driverName, true);
                foreach (string profile in PrinterManager.LoadColorProfiles(driverName, true))
                {
                    profiles.Add(new GarvaNex.Finestre.CheckedListItem() { Id = profile, Name = Path.GetFileNameWithoutExtension(profile), IsChecked = true });
                }
                foreach (string profile in suggested)
                {
                    bool alreadyPresent = false;
                    foreach (GarvaNex.Finestre.CheckedListItem item in profiles)
                    {
                        if (item.Name == Path.GetFileNameWithoutExtension(profile)) alreadyPresent = true;
                    }
                    if (!alreadyPresent)
                    {
                        profiles.Add(new GarvaNex.Finestre.CheckedListItem() { Id = profile, Name = Path.GetFileNameWithoutExtension(profile), IsChecked = false });
                    }
                }
            }
            dlg.Owner = this;
            dlg.lstProfiles.ItemsSource = profiles;
            // On OK, checked items are added by path and unchecked ones removed by name. The
            // profile selector is then reloaded and the queue records the driver.
            if (dlg.ShowDialog() == true)
            {
                List<GarvaNex.Finestre.CheckedListItem> items = (List<GarvaNex.Finestre.CheckedListItem>)dlg.lstProfiles.ItemsSource;
                foreach (GarvaNex.Finestre.CheckedListItem item in items)
                {
                    if (item.IsChecked)
                    {
                        PrinterManager.AddToImportedProfiles(item.Id, driverName);
                    }
                    else
                    {
                        PrinterManager.RemoveFromImportedProfiles(item.Name, driverName);
                    }
                }
                ProfileSelector.ItemsSource = PrinterManager.LoadColorProfiles(driverName, false);
                coda.Driver = driverName;
            }
        }

        private void CodediStampa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Binds the queue panel and job list to the newly selected queue, or disables them
            // when there is none.
            CodaStampa coda = e.AddedItems.Count > 0 ? e.AddedItems[0] as CodaStampa : null;
            if (coda != null)
            {
                CurrentQueuePanel.IsEnabled = true;
                CurrentQueuePanel.DataContext = coda;
                ListaLavori.ItemsSource = coda.Lavori;
            }
            else
            {
                CurrentQueuePanel.DataContext = null;
                CurrentQueuePanel.IsEnabled = false;
                ListaLavori.ItemsSource = null;
            }
        }

        private void MettereInCodaCopieMultiple_Click(object sender, RoutedEventArgs e)
        {
            Duplica r = new Duplica();
            r.Owner = this;
            // int.TryParse writes straight into _copieInCoda, and a value that is not a positive
            // number skips queueing. MettereInCoda_Click reads and resets the field itself, and it
            // is reset again here in every case.
            if (r.ShowDialog() == true && int.TryParse(r.copie.Text, out _copieInCoda) && _copieInCoda > 0)
                MettereInCoda_Click(sender, e);
            _copieInCoda = 1;
        }

        private void PrinterSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // For a newly chosen printer, lists its paper sizes and its driver's color profiles
            // and records the driver on the selected queue. The queue's stored print settings are
            // dropped, so Button_Click_3 builds new ones for this printer.
            if (e.AddedItems.Count == 1)
            {
                CodaStampa coda = (CodaStampa)CodediStampa.Items[CodediStampa.SelectedIndex];
                string printer = e.AddedItems.Count > 0 ? (string)e.AddedItems[0] : "";
                if (printer != "" && coda != null)
                {
                    CartaSelector.ItemsSource = PrinterManager.GetPaperSizes(printer);
                    Dictionary<string, string> info = new Dictionary<string, string>();
                    PrinterManager.PrinterInfo(printer, ref info);
                    if (info.ContainsKey("DriverName"))
                    {
                        ProfileSelector.ItemsSource = PrinterManager.LoadColorProfiles(info["DriverName"], false);
                        coda.Driver = info["DriverName"];
                        coda.printsettings = null;
                    }
                    else
                    {
                        ProfileSelector.ItemsSource = null;
                        coda.Driver = "";
                    }
                }
                else
                {
                    if (ProfileSelector != null) ProfileSelector.ItemsSource = null;
                }
            }
        }

        private void MarginiButton_Click(object sender, RoutedEventArgs e)
        {
            // Margins are edited in centimeters. On OK the table is repacked with them and the
            // sheet format is saved.
            SheetFormat format = paperSelector.SelectedItem as SheetFormat;
            if (format != null)
            {
                Margini dlg = new Margini();
                dlg.Owner = this;
                dlg.leftMargin.Text = format.leftMargin.ToString();
                dlg.rightMargin.Text = format.rightMargin.ToString();
                dlg.topMargin.Text = format.topMargin.ToString();
                dlg.bottomMargin.Text = format.bottomMargin.ToString();
                if (dlg.ShowDialog() == true)
                {
                    format.SetMargins(double.Parse(dlg.leftMargin.Text), double.Parse(dlg.topMargin.Text), double.Parse(dlg.rightMargin.Text), double.Parse(dlg.bottomMargin.Text), MeasureUnit.Centimeters);
                    OptimizeWorkingTable();
                    FormatManager.SavePaper(format);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Turns every working table item into a Lavoro in the selected queue, converting table
            // positions back to sheet units. X is Left over table width times sheet width plus the
            // left margin: Left 315 on a 630 wide table for a 21 wide sheet with margin 0.5 gives
            // 315/630 * 21 + 0.5 = 11. Jobs are inserted at the front, so the last table item
            // comes first. The table is then cleared and the queue handed to
            // PrinterManager.FitQueue.
            CodaStampa coda = (CodaStampa)CodediStampa.SelectedItem;
            SheetFormat format = (SheetFormat)paperSelector.SelectedItem;
            if (coda != null && format != null)
            {
                foreach (ImageItem im in CurrentWorkingTable.Children)
                {
                    Lavoro job = new Lavoro();
                    job.jobName = im.JobName;
                    job.Width = ImageItem.GetRealWidth(im);
                    job.Height = ImageItem.GetRealHeight(im);
                    job.X = Canvas.GetLeft(im) / CurrentWorkingTable.Width * format.Width + format.leftMargin;
                    job.Y = Canvas.GetTop(im) / CurrentWorkingTable.Height * format.Height + format.topMargin;
                    job.colorProfile = coda.ProfiloColore;
                    job.BottomMargin = format.bottomMargin;
                    job.RightMargin = format.rightMargin;
                    job.sourceFile = im.SourceFile;
                    job.rotationAngle = im.rotationAngle;
                    job.PageNumber = im.PageNumber;
                    job.PageHeightSize = format.HeightLimit;
                    job.ShortStatus = "[" + translator.GetString("IN CODA") + "]";
                    job.ShortStatusColor = "Black";
                    coda.Lavori.Insert(0, job);
                }
                coda.paper = (SheetFormat)paperSelector.SelectedItem;
                ListaLavori.ItemsSource = coda.Lavori;
                CurrentWorkingTable.Children.Clear();
                PrinterManager.FitQueue(coda);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Removes the selected jobs one at a time. The loop relies on each removal also
            // dropping the job from ListaLavori.SelectedItems, which holds while the list shows
            // this queue's Lavori.
            if (MessageBox.Show(translator.GetString("Si desidera eliminare tutti i lavori selezionati?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                System.Collections.IList selected = ListaLavori.SelectedItems;
                if (selected != null)
                {
                    CodaStampa coda = CodediStampa.SelectedItem as CodaStampa;
                    while (selected.Count != 0)
                    {
                        Lavoro job = (Lavoro)selected[0];
                        coda.Lavori.Remove(job);
                    }
                }
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Empties the selected queue after confirmation; an error from Clear is ignored.
            if (MessageBox.Show(translator.GetString("Si desidera eliminare tutti i lavori?"), "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                CodaStampa coda = CodediStampa.SelectedItem as CodaStampa;
                if (coda != null)
                {
                    try
                    {
                        coda.Lavori.Clear();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds one file to the working table as an ImageItem. The overlay is raised at once, but
        /// the item is created in a Background-priority dispatcher pass. Several calls in a row
        /// therefore add their items after the caller returns, in call order. A null selected sheet
        /// skips the file. Each item's context menu is wired by position to rotate, delete,
        /// duplicate and resize, and the whole table is then repacked.
        /// </summary>
        public void MettiInCoda(string file)
        {
            Utility.init(SettingsManager.TempDir);
            IsBusy = true;
            WaitMessageText = translator.GetString("Lettura del file ...");
            WaitMessageText2 = translator.GetString("");
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                SheetFormat format = paperSelector.Dispatcher.Invoke<SheetFormat>(() =>
                {
                    return (SheetFormat)paperSelector.SelectedItem;
                });
                if (format == null) return;
                try
                {
                    ImageItem item = new ImageItem();
                    CurrentWorkingTable.Children.Add(item);
                    item.folioHeight = format.Height;
                    item.SizeName = translator.GetString(item.SizeName);
                    item.CoverName = translator.GetString(item.CoverName);
                    item.JobName = Path.GetFileName(file);
                    item.SourceFile = file;
                    item.Stretch = Stretch.Uniform;
                    item.ContextMenu = new ContextMenu();
                    item.ContextMenu.Items.Add(new MenuItem() { Header = translator.GetString("Ruota") });
                    item.ContextMenu.Items.Add(new MenuItem() { Header = translator.GetString("Cancella") });
                    item.ContextMenu.Items.Add(new MenuItem() { Header = translator.GetString("Duplica") });
                    item.ContextMenu.Items.Add(new MenuItem() { Header = translator.GetString("Ridimensiona") });
                    (item.ContextMenu.Items[0] as MenuItem).Click += new RoutedEventHandler(TavMontaggio_Ruota);
                    (item.ContextMenu.Items[1] as MenuItem).Click += new RoutedEventHandler(TavMontaggio_Cancella);
                    (item.ContextMenu.Items[2] as MenuItem).Click += new RoutedEventHandler(TavMontaggio_Duplica);
                    (item.ContextMenu.Items[3] as MenuItem).Click += new RoutedEventHandler(TavMontaggio_Ridimensiona);
                }
                catch (Exception)
                {
                }
                OptimizeWorkingTable();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CurrentWorkingTable_Drop(object sender, DragEventArgs e)
        {
            // Only dropped files whose extension is in this list, compared without case or dot,
            // are queued. PHOTO.JPG passes as jpg; other files are ignored.
            string[] extensions = new string[] { "jpg", "jpeg", "tif", "tiff", "psd", "png", "pdf" };
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                IsBusy = true;
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (string droppedFile in files)
                {
                    FileInfo info = new FileInfo(droppedFile);
                    if (extensions.Contains(info.Extension.ToLower().Replace(".", "")))
                    {
                        MettiInCoda(droppedFile);
                    }
                }
                IsBusy = false;
            }
        }

        //--------------- HOTFOLDERS ---------------
        private void HotFolderButton_Click(object sender, RoutedEventArgs e)
        {
            


            // Edits the single hot folder in HotfolderManager.hotfolder1 directly, with the check
            // interval limited to the listed minute values.
            HotFolderSet hs1 = HotfolderManager.hotfolder1;
            HotFolderSettings x = new HotFolderSettings();
            x.Owner = this;
            List<int> min = new List<int>(new int[] { 1, 2, 5, 10, 20, 30, 60 });
            x.checkEvery.ItemsSource = min;
            x.checkBox.IsChecked = hs1.enable;
            x.checkBox1.IsChecked = hs1.website;
            x.comboBox.SelectedItem = hs1.websiteType;
            x.username.Text = hs1.encryptedUser;
            x.password.Text = hs1.encryptedPassword;
            x.hotfolderPath.Text = hs1.path;
            x.checkEvery.SelectedItem = hs1.checkEveryMinutes;
            if (x.ShowDialog() == true)
            {
                hs1.websiteType = (string)x.comboBox.SelectedItem;
                hs1.enable = (bool)x.checkBox.IsChecked;
                hs1.website = (bool)x.checkBox1.IsChecked;
                hs1.encryptedUser = x.username.Text;
                hs1.encryptedPassword = x.password.Text;
                hs1.path = x.hotfolderPath.Text;
                hs1.checkEveryMinutes = (int)x.checkEvery.SelectedItem;

                //SAVE
                XmlSerializer ser = new XmlSerializer(typeof(List<HotFolderSet>));
                // Saved as a one-item list in Hotfolders.whf, the file InitUserInterface reads,
                // after which the hot folder is started again with the new settings.
                FileStream fs = new FileStream(CodaManager.ripDir + "\\Hotfolders.whf", System.IO.FileMode.Create);
                try
                {
                    List<HotFolderSet> m = new List<HotFolderSet>();
                    m.Add(HotfolderManager.hotfolder1);
                    ser.Serialize(fs, m);
                }
                catch { }
                fs.Close();

                ser = null;
                HotfolderManager.TryStartHotfolder();
            }
        }

        
        //------------------ APRI UN FILE --------------------
        private void ApriFile_Click(object sender, RoutedEventArgs e)
        {
            // Each chosen file is queued and followed by a receipt dialog that uses no product
            // name.
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Image Files|*.jpg;*.tif?;*.png;*.psd;*.pdf;";
            dialog.InitialDirectory = ArchiveManager.archiveDir;
            dialog.Multiselect = true;
            if (dialog.ShowDialog() == true)
            {
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        IsBusy = true;
                    }));
                foreach (string file in dialog.FileNames)
                {
                    this.Dispatcher.Invoke(new Action(()=>
                        {
                            MettiInCoda(file);
                            
                            DoPrintRicevuta(false);
                        }));
                    
                }
                this.Dispatcher.Invoke(new Action(() =>
                {
                    IsBusy = false;
                }));
            }
        }

        //------------------- AVVIA RIP ---------------------
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // Opens the driver's settings dialog for the selected queue. The queue keeps one
            // PrinterSettings, created for the selected printer the first time, and the paper
            // chosen in CartaSelector is preselected by name. On OK, if the paper chosen in the
            // driver dialog is listed in CartaSelector, its margins are set to zero and the
            // selector follows it.
            string printer = (string)PrinterSelector.SelectedItem;
            CodaStampa stp = ((CodaStampa)CodediStampa.SelectedItem);
            if (stp.printsettings==null) stp.printsettings = new PrinterSettings() { PrinterName = printer };
            PrinterSettings pts = stp.printsettings;
            if (CartaSelector.SelectedIndex > -1)
            {
                foreach (PaperSize ps in pts.PaperSizes)
                {
                    if (CartaSelector.SelectedItem as string == ps.PaperName)
                    {
                        pts.DefaultPageSettings.PaperSize = ps;
                        break;
                    }
                }
            }
            if (EditPrinterSettings(pts) == System.Windows.Forms.DialogResult.OK)
            {
                foreach (string ss in this.CartaSelector.Items)
                {
                    if (ss == pts.DefaultPageSettings.PaperSize.PaperName)
                    {
                        pts.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        this.CartaSelector.SelectedItem = ss;
                        break;
                    }
                }
                
                stp.printsettings = pts;
            }

            

        }
        /// <summary>
        /// Shows the printer driver's own properties dialog on a copy of the settings' DEVMODE. The
        /// first DocumentProperties call, with mode 0, returns the buffer size needed. A buffer of
        /// that size is allocated, and the second call, with DM_IN_BUFFER | DM_PROMPT |
        /// DM_OUT_BUFFER = 8 + 4 + 2 = 14, shows the dialog and writes the result into it.
        /// </summary>
        private System.Windows.Forms.DialogResult EditPrinterSettings(PrinterSettings printerSettings)
        {
            System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Cancel;

            IntPtr hDevMode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
            IntPtr pDevMode = GlobalLock(hDevMode);

            // Get the size of the native DEVMODE.
            int iRet = DocumentProperties(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, System.IntPtr.Zero, printerSettings.PrinterName, pDevMode,
                                      pDevMode, 0);

            // Alloc some memory for the new DEVMODE.
            IntPtr pNewDevMode = System.Runtime.InteropServices.Marshal.AllocHGlobal(iRet);

            // Show the printer properties dialog and fill the new DEVMODE structure.
            // result =1 : user Oked print properties dialog, result=2:user Cancled print properties dialog.
            var iRet2 = DocumentProperties(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, System.IntPtr.Zero, printerSettings.PrinterName, pNewDevMode, pDevMode,
                          DM_IN_BUFFER | DM_PROMPT | DM_OUT_BUFFER);

            // A return of 1 means the user pressed OK. The new DEVMODE is then copied into both
            // the printer settings and their default page settings.
            if (iRet2 == 1)
            {
                result = System.Windows.Forms.DialogResult.OK;

                // Set PrinterSettings.
                printerSettings.SetHdevmode(pNewDevMode);
                printerSettings.DefaultPageSettings.SetHdevmode(pNewDevMode);
            }

            // GetHdevmode hands out a global memory handle that the caller has to free, which
            // GlobalFree does after unlocking. The AllocHGlobal buffer is released with
            // FreeHGlobal whatever the dialog result.
            GlobalUnlock(hDevMode);
            GlobalFree(hDevMode);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pNewDevMode);

            return result;
        }

        /// <summary>
        /// Binds DocumentPropertiesW with a wide-string device name; fMode combines the DM_ flags
        /// below.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int DocumentProperties(
            IntPtr hwnd,
            IntPtr hPrinter,
            [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName,
            IntPtr pDevModeOutput,
            IntPtr pDevModeInput,
            int fMode
            );
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter")]

        private static extern int OpenPrinter(string pPrinterName, out
            IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern int ClosePrinter(IntPtr phPrinter);

        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        private static extern bool GlobalFree(IntPtr hMem);
        // Constants that are used as parameters for DocumentProperties().
        const int DM_PROMPT = 4;
        const int DM_OUT_BUFFER = 2;
        const int DM_IN_BUFFER = 8;

        //------------- Stampa provino a contatto ---------------
        private void ProvinoAContatto_Click(object sender, RoutedEventArgs e)
        {
            
            // Builds a contact sheet in the ProvinoAContatto window: one 4.5 by 4.5 tile per
            // working table item, each rendered to a JPEG in GraphicsManager.tempPath. The tiles
            // are then packed onto the dialog's own canvas with its selected sheet. The work is
            // queued before ShowDialog, so it runs inside the dialog's message loop while the wait
            // overlay is showing.
            double provinoSize = 4.5;
            ProvinoAContatto k = new ProvinoAContatto();
            k.WaitOverlay.Visibility = System.Windows.Visibility.Visible;
            k.Owner = this;
            k.Width = this.ActualWidth * 0.7;
            k.Height = this.ActualHeight * 0.9;
            Dispatcher.BeginInvoke(new Action(() =>
                {

                    foreach (ImageItem f in CurrentWorkingTable.Children)
                    {
                        ImageItem newItem = new ImageItem();
                        newItem.folioHeight = (k.formato.SelectedItem as SheetFormat).Height;
                        newItem.JobName = f.JobName;
                        ImageItem.SetRealHeight(newItem, provinoSize);
                        ImageItem.SetRealWidth(newItem, provinoSize);

                        newItem.Width = provinoSize * 30;
                        newItem.Height = provinoSize * 30;
                        k.CurrentWorkingTable.Children.Add(newItem);

                        try
                        {
                            // The render rectangle is 4.5 * 0.48 / 2.54 * 200 ≈ 170.1 units
                            // square, and the bitmap is that times 200/96, about 354 pixels at 200
                            // DPI.
                            Rect r = new Rect(0, 0, (provinoSize * 0.48 / 2.54) * 200, (provinoSize * 0.48 / 2.54) * 200);
                            RenderTargetBitmap rtb = new RenderTargetBitmap((int)(r.Width * (200.0 / 96)), (int)(r.Height * (200.0 / 96)), 200.0, 200.0, PixelFormats.Pbgra32);
                            DrawingVisual dw = CreateProvino(f, new Rect(new System.Windows.Size(r.Width, r.Height)));
                            rtb.Render(dw);
                            var encoder = new JpegBitmapEncoder();
                            encoder.QualityLevel = 80;
                            encoder.Frames.Add(BitmapFrame.Create(rtb));
                            // A new GUID names each tile file, so tiles from the same job or from
                            // earlier runs do not overwrite each other.
                            string fileDest = GraphicsManager.tempPath + "\\" + Guid.NewGuid().ToString() + ".jpg";
                            FileStream sw = new FileStream(fileDest, FileMode.Create);
                            encoder.Save(sw);
                            sw.Close();
                            encoder = null;
                            sw.Dispose();
                            sw = null;
                            RenderHelper.Dispose(rtb);
                            rtb = null;
                            newItem.SourceFile = fileDest;
                        }
                        catch (Exception) { }
                    }

                    OptimizeWorkingTable(k.formato.SelectedItem as SheetFormat, k.CurrentWorkingTable, true);
                    k.WaitOverlay.Visibility = System.Windows.Visibility.Hidden;
                }), System.Windows.Threading.DispatcherPriority.Background);
            k.ShowDialog();

        }

        /// <summary>
        /// Draws one tile: a white background, the picture fitted and centered above the caption, a
        /// one-unit black border, and the job name in size 10 Arial at the bottom left. With a 170
        /// square tile and a 12-high caption, the picture area is 148 high. A 3:2 picture would be
        /// 222 wide, so it becomes 170 by about 113.3, placed at Y (148 - 113.3)/2 ≈ 17.3.
        /// </summary>
        private DrawingVisual CreateProvino(ImageItem element, Rect rect)
        {
            var fe1 = element.imageSource;
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawRectangle(Brushes.White, new Pen(), rect);
            FormattedText ft0 = new FormattedText(element.JobName, System.Threading.Thread.CurrentThread.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 10, Brushes.Black);


            Rect r2 = new Rect(rect.X, rect.Y, rect.Width, rect.Height - ft0.Height - 10);
            r2.Width = r2.Height * (fe1.Width / fe1.Height);
            if (r2.Width > rect.Width)
            {
                r2.Width = rect.Width;
                r2.Height = r2.Width * (fe1.Height / fe1.Width);
            }

            r2.X = (rect.Width - r2.Width) / 2;
            r2.Y = ((rect.Height - ft0.Height - 10) - r2.Height) / 2;
            drawingContext.DrawImage(fe1, r2);
            drawingContext.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Black, 1), new Rect(1, 1, rect.Width - 1, rect.Height - 1));

            drawingContext.DrawText(ft0, new Point(5, rect.Bottom - ft0.Height - 5));
            drawingContext.Close();

            return drawingVisual;
        }

        //-------------Ristampa un file dalla coda-------------
        private void RistampaSelezionato_Click(object sender, RoutedEventArgs e)
        {

        }

        //------------ LISTA LAVORI ----------------
        private void ListaLavori_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a file drag of the jobs under the mouse as soon as the left button goes down.
            // The data is a FileDrop of their source files, the same format
            // CurrentWorkingTable_Drop accepts. With no job under the pointer, nothing happens.
            ListBox parent = (ListBox)sender;
            object data = GetDataFromListBox((ListBox)sender, e.GetPosition(parent));

            List<string> files = new List<string>();
            if (data is Lavoro)
            {
                files.Add((data as Lavoro).sourceFile);
            }
            if (data is IEnumerable<Lavoro>)
            {
                foreach (Lavoro l in (data as IEnumerable<Lavoro>))
                {
                    files.Add(l.sourceFile);
                }
            }
            if (data != null)
            {
                DragDrop.DoDragDrop(parent, new DataObject(DataFormats.FileDrop, files.ToArray()), DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Walks up the visual tree from the hit element until ItemContainerGenerator maps an
        /// element to its item, and returns that item. Reaching the ListBox itself, or hitting
        /// nothing, returns null.
        /// </summary>
        private static object GetDataFromListBox(ListBox source, Point point)
        {
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                object data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }
                    if (element == source)
                    {
                        return null;
                    }
                }
                if (data != DependencyProperty.UnsetValue)
                {
                    return data;
                }
            }
            return null;
        }


        //------------- INFO & DONAZIONI --------------

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // A licence that is not fully activated reopens the welcome screen. Otherwise a
            // message shows the program version and serial number.
            if (LicenseManager.NotFullyActivated())
            {
                LicenseManager.WelcomeScreen(this);
            }
            else
            {
                MessageBox.Show(App.programName + " " + this.translator.GetString("versione") + " " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
                 + "\n\n" + translator.GetString("La licenza risulta attiva su questo computer") + ".\n\n"
                 + translator.GetString("Numero di serie") + ": " + LicenseManager.GetSerialNumber(), translator.GetString("Licenza"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            }
        }


        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            // Opens the tutorial address held in App through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.Videotutorial) { UseShellExecute = true });
        }

        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.Website) { UseShellExecute = true });
        }



        // ------------------- Generazione VIDEO - IMMAGINE mosaico ---------------------

        private void creaMosaico_button_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(translator.GetString("Disponibile nella prossima versione."), "");
        }

        private void closewindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void minimizewindow_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void maximizewindow_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
        }

        #region New Template stuff

        /// <summary>
        /// Resizing commands are allowed for both CanResize and CanResizeWithGrip.
        /// </summary>
        void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
        }

        void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }

        void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }
        #endregion
        #region New Template Stuff
        private void SetLanguage_Click(object sender, RoutedEventArgs e)
        {
            // CurrentLanguageLabel must equal one of these labels for the current language to be
            // preselected. On OK, the language is stored for the next start and the application
            // restarts.
            SetLanguageWindow x = new SetLanguageWindow();
            x.Owner = this;
            List<string> l = new List<string>(new string[] { "Italiano", "English", "German", "Spanish", "Portuguese", "Français", "Traditional Chinese" });
            x.langList.ItemsSource = l;
            x.langList.SelectedItem = TranslationService.CurrentTranslator.CurrentLanguageLabel;
            if (x.ShowDialog() == true)
            {
                translator.SetStartupLanguage((string)x.langList.SelectedItem);
                MessageBox.Show(translator.GetString("Il programma sarà riavviato."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    IsBusy = false;
                    App.Restart();
                }));
            }
        }
        #endregion

        private void btnArchivio_Click(object sender, RoutedEventArgs e)
        {
            // Shows the archive folder in Windows Explorer.
            System.Diagnostics.Process.Start("explorer.exe", ArchiveManager.archiveDir);
        }

        private void CartaSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The chosen paper name is stored on the selected queue.
            if (e.AddedItems.Count == 1)
            {
                string x = e.AddedItems[0].ToString();
                CodaStampa y = (CodaStampa)CodediStampa.SelectedItem;
                y.Carta = x;
            }
        }

        private void ProfileSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The chosen color profile is stored on the selected queue; Button_Click copies it
            // into each new job.
            if (e.AddedItems.Count == 1)
            {
                string x = e.AddedItems[0].ToString();
                CodaStampa y = (CodaStampa)CodediStampa.SelectedItem;
                y.ProfiloColore = x;
            }
        }

        private void Distorci_Foto_Click(object sender, RoutedEventArgs e)
        {
            // The distort fit applies only when exactly one object is selected.
            if (pp1.SelectedObjects.Count == 1)
            {
                pp1.AdattaDistorci(pp1.SelectedObjects[0]);
            }
        }

        private void ResizeTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Opens the document dialog in resize mode, prefilled with the page size rounded to
            // two decimals and the output DPI.
            NuovoDocumento r = new NuovoDocumento();
            r.Owner = this;
            r.ResizeTemplate = true;

            
            r.altezza.Text = Math.Round(pp1.PageSizeCentimeters.Height, 2).ToString();
            r.larghezza.Text = Math.Round(pp1.PageSizeCentimeters.Width, 2).ToString();
            r.dpi.Text = pp1.OutputDPI.ToString();
            if (r.ShowDialog() == true)
            {
                
            }
            
        }

        private void btnInfoPurchase_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the ProductAdditional placed on ProductAdditionalTab by
            // the layout loaders, and the link opens only when its URL is not empty.
            if ((sender as FrameworkElement).DataContext != null && ((sender as FrameworkElement).DataContext as ProductAdditional).PurchaseURL != "")
                OpenUrl(((sender as FrameworkElement).DataContext as ProductAdditional).PurchaseURL);
        }

        private void btnInfoViewProduct_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement).DataContext != null && ((sender as FrameworkElement).DataContext as ProductAdditional).DescriptionURL != "")
                OpenUrl(((sender as FrameworkElement).DataContext as ProductAdditional).DescriptionURL);
        }

        private void btnInfoTutorial_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement).DataContext != null && ((sender as FrameworkElement).DataContext as ProductAdditional).TutorialURL != "")
                OpenUrl(((sender as FrameworkElement).DataContext as ProductAdditional).TutorialURL);
        }

        /// <summary>
        /// Opens the address through the shell and ignores any failure.
        /// </summary>
        private void OpenUrl(string url)
        {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch {
            }
        }

        private void ColorCanvas_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Nullable<Color>> e)
        {
            // A chosen color becomes the page's solid background, which GetBackground then returns
            // instead of the checker.
            if (pp1 == null) return;
            PhotoPage.SetSolidBackground(pp1, new SolidColorBrush(e.NewValue.Value));
            this.pp1.Background = MainWindow.GetBackground(pp1);
        }

        private void transparentBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            if (pp1 == null) return;
            // Clearing the solid background brings back the checkered brush.
            PhotoPage.SetSolidBackground(pp1, null);
            this.pp1.Background = MainWindow.GetBackground(pp1);
        }

        private void suggestBackgroundColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Picks a random color from the palette Utility.GetPalette returns, for a count of 5,
            // from the last Image inside the selected picture panel. An empty palette gives white.
            // Without a picture panel selected, nothing changes.
            if (pp1 == null) return;
            if (pp1.SelectedObjects.Count > 0)
            {
                IList<Color> ls = null;
                if (pp1.SelectedObjects[0].GetType() == typeof(Grid))
                {
                    Grid panel = pp1.SelectedObjects[0] as Grid;
                    foreach (FrameworkElement fe in panel.Children)
                    {
                        if (fe.GetType() == typeof(System.Windows.Controls.Image))
                        {
                            BitmapSource bs = ((fe as System.Windows.Controls.Image).Source as BitmapSource);
                            if (bs != null)
                                ls = Utility.GetPalette(bs, 5).ToList();
                        }
                    }
                }
                if (ls != null)
                {
                    Random r = new Random();
                    Color c = (ls != null && ls.Count() > 0) ? ls[r.Next(ls.Count())] : Colors.White;
                    PhotoPage.SetSolidBackground(pp1, new SolidColorBrush(c));
                    this.pp1.Background = MainWindow.GetBackground(pp1);
                }
            }
        }

        private void OpacityCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index of the newly selected opacity category decides which masks OpacityManager
            // returns.
            int iindex = OpacityCategories.Items.IndexOf(e.AddedItems[0]);
            List<OpacityElement> x = OpacityManager.GetGraphics(translator, iindex);

            OpacityList.ItemsSource = x;
            if (x.Count > 0) OpacityList.ScrollIntoView(x[0]);
        }

        private void OpacityList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void OpacityList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Applies the chosen opacity mask file to the selected picture panel, provided the
            // panel holds an Image whose name does not start with masklayer.
            if (pp1.SelectedObjects.Count > 0)
            {
                if (pp1.SelectedObjects[0] is Grid)
                {
                    OpacityElement ge = (OpacityElement)OpacityList.SelectedItem;
                    Grid gr = pp1.SelectedObjects[0] as Grid;
                    Image img = null;
                    foreach (FrameworkElement fe in gr.Children)
                    {
                        if (fe is Image && !fe.Name.StartsWith("masklayer"))
                        {
                            img = (Image)fe;
                        }
                    }
                    if (img != null)
                    {
                        PhotoPage.SetUIOpacityMask(pp1.SelectedObjects[0], ge.maskFilePath);
                    }
                }
            }
        }

        private void StampaScontrinoBtn_Click(object sender, RoutedEventArgs e)
        {
            LaunchStampaScontrinoWindow();
        }

        public void LaunchStampaScontrinoWindow()
        {
            // Opens the receipt window on the object returned by defaultModel.Clone(). The list
            // first shows a single loading entry. The real price list, grouped by category, is
            // loaded in a Background-priority pass that runs once ShowDialog's loop is going.
            ModelloRicevuta m = RicevutaManager.defaultModel.Clone();
            StampaScontrino c = new StampaScontrino();
            c.tbPersonalizzazioneScontrino.DataContext = m;
            c.Owner = this;
            c.listino.ItemsSource = new ListinoProdotto[]{
                    new ListinoProdotto("Sto caricando i prodotti ...", 0, "")
                };
            c.abilita.DataContext = m;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                System.ComponentModel.ICollectionView view = CollectionViewSource.GetDefaultView(RicevutaManager.getListino(1).Clone());
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(new PropertyGroupDescription("category"));
                c.listino.ItemsSource = view;
            }), System.Windows.Threading.DispatcherPriority.Background);
            c.GeneraAnteprima();
            c.ShowDialog();
        }

        /// <summary>
        /// Saves the current page as a .cld archive that LoadAdvancedLayout can open. The display
        /// layer, if any, goes into the _files folder as display_mask.png. The canvas is serialized
        /// with that folder, written to a .tmp file and encrypted into the chosen name. If
        /// encryption fails, the user is told and nothing more is written.
        /// </summary>
        private void SalvaPreferito_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = "*.cld";
            dlg.Filter = "Composer Layout Document (*.cld)|*.cld|All files (*.*)|*.*";
            dlg.FileName = this._currentProductName;
            dlg.InitialDirectory = _lastsaveModelDir;
            
            Nullable<bool> result = dlg.ShowDialog(this);

            if (result == true)
            {
                _lastsaveModelDir = System.IO.Path.GetDirectoryName(dlg.FileName);
                System.IO.Stream ms = new System.IO.MemoryStream();
                
                string saveddir = ProductManager.savedTemplatesPath + "\\" + Path.GetFileNameWithoutExtension(dlg.FileName) + "_files";
                if (pp1.GetDisplayLayer() != null)
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(pp1.GetDisplayLayer()));
                    if (!Directory.Exists(saveddir)) Directory.CreateDirectory(saveddir);
                    FileStream st = new FileStream(saveddir + "\\" + "display_mask.png", System.IO.FileMode.Create, FileAccess.Write, FileShare.None);
                    encoder.Save(st);
                    st.Close();
                    encoder = null;
                }
                this.pp1.SaveCanvas(ref ms, saveddir);
                ms.Seek(0, SeekOrigin.Begin);
                Stream fs = new System.IO.FileStream(dlg.FileName + ".tmp", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                ms.CopyTo(fs);
                fs.Close();

                if (!filecrypt.EncryptFile(dlg.FileName + ".tmp", dlg.FileName))
                {
                    MessageBox.Show(translator.GetString("Impossibile salvare il file."), "", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    return;
                }

                // The unencrypted temporary copy is removed once the encrypted file exists.
                File.Delete(dlg.FileName + ".tmp");

                



                // The zip holds every file of the _files folder under a name_files prefix, the
                // encrypted canvas under its own file name, and a PNG preview rendered at 96 DPI.
                System.IO.FileStream zipToCreate = new System.IO.FileStream(dlg.FileName + ".zip", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(zipToCreate, System.IO.Compression.ZipArchiveMode.Create, false);
                foreach (string s in Directory.GetFiles(saveddir))
                {
                    System.IO.Compression.ZipArchiveEntry zipped = zip.CreateEntry(
                        Path.GetFileNameWithoutExtension(dlg.FileName) + "_files\\" + 
                        Path.GetFileName(s), 
                        System.IO.Compression.CompressionLevel.Fastest);
                    System.IO.FileStream fsIn = new System.IO.FileStream(s, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    using (Stream entryStream = zipped.Open())
                    {

                        fsIn.CopyTo(entryStream);
                        fsIn.Close();

                        entryStream.Close();
                    }
                }

                FileStream normalFile = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                System.IO.Compression.ZipArchiveEntry entry = zip.CreateEntry(System.IO.Path.GetFileName(dlg.FileName), 
                    System.IO.Compression.CompressionLevel.Fastest);
                Stream entryFileStream = entry.Open();
                normalFile.CopyTo(entryFileStream);
                normalFile.Close();
                entryFileStream.Close();


                System.Windows.Size szz = new System.Windows.Size();
                MemoryStream final = pp1.RenderPage(96, 90, 10, true, "", ref szz, true, false);
                final.Position = 0;
                System.IO.Compression.ZipArchiveEntry entry2 = zip.CreateEntry(System.IO.Path.GetFileNameWithoutExtension(dlg.FileName) + ".png", 
                    System.IO.Compression.CompressionLevel.Fastest);
                Stream entryFileStream2 = entry2.Open();
                final.CopyTo(entryFileStream2);
                final.Close();
                final.Dispose();
                entryFileStream2.Close();

                zip.Dispose();
                // Until now the chosen path held only the encrypted canvas. It is replaced by the
                // zip, so the saved .cld is the archive.
                File.Delete(dlg.FileName);
                File.Move(dlg.FileName + ".zip", dlg.FileName);
            }
        }

        private void importaProdotti_Click(object sender, RoutedEventArgs e)
        {
            // Copies the chosen .cld files into the folder of the last layout category clicked,
            // overwriting files of the same name. ProductManager.ImageCache is cleared afterwards.
            string workFolder = _lastProductPath;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = "*.cld";
            dlg.Filter = "Composer Layout Document (*.cld)|*.cld";
            dlg.Multiselect = true;

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                foreach (string s in dlg.FileNames)
                {
                    try
                    {
                        File.Copy(s, workFolder + "\\" + System.IO.Path.GetFileName(s), true);
                    }
                    catch { }
                }
                ProductManager.ImageCache.Clear();
            }
        }
    }
}
