/*
 * Backs a borderless contact-sheet window where the user picks a sheet format, sees the images
 * laid out on a scaled canvas, and sends them to a print queue. Picking a format sizes the canvas
 * to 30 times the format, computes a zoom that fits the container and asks the owner MainWindow to
 * arrange the images, while resizing the window recomputes the same zoom. Printing turns each
 * canvas child into a job whose position is mapped back to format units, then hands the queue to
 * PrinterManager.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;
using System.Windows.Interop;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per ProvinoAContatto.xaml
    /// </summary>
    public partial class ProvinoAContatto : System.Windows.Window
    {
        #region Gestione ridimensionamento finestra (senza bordi!)
        /// <summary>
        /// Wires the system caption commands by hand because the window has no standard border;
        /// maximize and restore are enabled only in resizable modes, minimize in any mode except
        /// NoResize.
        /// </summary>
        public ProvinoAContatto()
        {
            InitializeComponent();
            this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, new ExecutedRoutedEventHandler(OnCloseWindow)));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, new ExecutedRoutedEventHandler(OnMaximizeWindow), new CanExecuteRoutedEventHandler(OnCanResizeWindow)));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, new ExecutedRoutedEventHandler(OnMinimizeWindow), new CanExecuteRoutedEventHandler(OnCanMinimizeWindow)));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, new ExecutedRoutedEventHandler(OnRestoreWindow), new CanExecuteRoutedEventHandler(OnCanResizeWindow)));
            this.SizeChanged += new SizeChangedEventHandler(ProvinoAContatto_SizeChanged);
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (this.ResizeMode == ResizeMode.CanResize) || (this.ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.ResizeMode != ResizeMode.NoResize;
        }

        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }
        #endregion

        /// <summary>
        /// Recomputes the canvas zoom with the same rule as formato_SelectionChanged whenever the
        /// window size changes; any exception is swallowed, so a resize never fails.
        /// </summary>
        private void ProvinoAContatto_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var selectedFormat = (formato.SelectedItem as SheetFormat);
                if (selectedFormat != null)
                {
                    // Fit by width first, leaving 60 pixels of slack; with a positive HeightLimit
                    // the zoom instead fits that many format units of height, capped so the table
                    // never overflows the width. Example: container 660x360, format width 20
                    // (table 600), HeightLimit 5: height scale 300/150 = 2, 2*600 = 1200 > 600, so
                    // scale falls back to 600/600 = 1.
                    double scale = ((WorkingTableContainer.ActualWidth - 60) / CurrentWorkingTable.Width);
                    if (selectedFormat.HeightLimit > 0)
                    {
                        scale = ((WorkingTableContainer.ActualHeight - 60) / (selectedFormat.HeightLimit * 30));
                        if (scale * CurrentWorkingTable.Width > (WorkingTableContainer.ActualWidth - 60))
                            scale = ((WorkingTableContainer.ActualWidth - 60) / CurrentWorkingTable.Width);
                    }
                    CurrentWorkingTable.LayoutTransform = new ScaleTransform(scale, scale);
                    RulerScrollViewer.SetZoomFactor(WorkingTableContainer, scale);
                }
            }
            catch { }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Resetting to -1 before choosing index 0 makes the change to the first format raise
            // SelectionChanged, so the canvas is sized as soon as the grid loads.
            formato.ItemsSource = FormatManager.GetProvinoFormats();
            formato.SelectedIndex = -1;
            if (formato.Items.Count > 0)
                formato.SelectedIndex = 0;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // A fresh queue is built on each click, and nothing is queued unless the user confirms
            // a printer.
            CodaStampa CollectingQueue = new CodaStampa(5);

            System.Windows.Forms.PrintDialog pd_ = new System.Windows.Forms.PrintDialog();
            if (pd_.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                CollectingQueue.printsettings = pd_.PrinterSettings;
                // Printing is forced to landscape, with mirroring off and no colour profile,
                // whatever the dialog returned.
                CollectingQueue.printsettings.DefaultPageSettings.Landscape = true;
                CollectingQueue.StampanteAssociata = pd_.PrinterSettings.PrinterName;
                CollectingQueue.StampaSpeculare = false;
                CollectingQueue.ProfiloColore = "";

                SheetFormat selectedFormat = (formato.SelectedItem as SheetFormat);
                if ((CollectingQueue != null) && (selectedFormat != null))
                {
                    // Creo i lavori
                    foreach (ImageItem ii_ in CurrentWorkingTable.Children)
                    {
                        // Every canvas child must be an ImageItem, since the foreach cast throws
                        // on any other type; each child becomes one job.
                        Lavoro l_ = new Lavoro();
                        // Creo le proprietà del lavoro
                        l_.jobName = ii_.JobName;
                        l_.Width = ImageItem.GetRealWidth(ii_);
                        l_.Height = ImageItem.GetRealHeight(ii_);
                        // Converts the canvas position to format units as the fraction of the
                        // table size times the format size, plus the margin. Example: left 150 on
                        // a 600-wide table for a 20-wide format gives 0.25*20 = 5, plus
                        // leftMargin.
                        l_.X = (Canvas.GetLeft(ii_) / CurrentWorkingTable.Width) * selectedFormat.Width + selectedFormat.leftMargin;
                        l_.Y = (Canvas.GetTop(ii_) / CurrentWorkingTable.Height) * selectedFormat.Height + selectedFormat.topMargin;
                        l_.colorProfile = CollectingQueue.ProfiloColore;
                        l_.BottomMargin = selectedFormat.bottomMargin;
                        l_.RightMargin = selectedFormat.rightMargin;
                        l_.sourceFile = ii_.SourceFile;
                        l_.rotationAngle = ii_.rotationAngle;
                        l_.PageNumber = ii_.PageNumber;
                        l_.PageHeightSize = selectedFormat.HeightLimit;
                        l_.ShortStatusColor = "Black";
                        // The status text is localized through the owner's translator.
                        l_.ShortStatus = "[" + (Owner as MainWindow).translator.GetString("IN CODA") + "]";

                        CollectingQueue.Lavori.Add(l_);

                    }
                    // The selected format is attached as the paper before the filled queue goes to
                    // PrinterManager.FitQueue.
                    CollectingQueue.paper = selectedFormat;
                    PrinterManager.FitQueue(CollectingQueue);
                }
            }        
        }
        /* Gestione canvas */

        bool updateCoords = false;

        private void formato_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only when exactly one format was added, so a cleared selection is ignored.
            if (e.AddedItems.Count == 1)
            {
                var selectedFormat = (e.AddedItems[0] as SheetFormat);
                if (selectedFormat != null)
                {
                    // The canvas uses 30 pixels per format unit, so a 20x30 format yields a
                    // 600x900 table before zoom.
                    CurrentWorkingTable.Width = selectedFormat.Width * 30;
                    CurrentWorkingTable.Height = selectedFormat.Height * 30;
                    CurrentWorkingTable.heightLimit = selectedFormat.HeightLimit;
                    CurrentWorkingTable.Margin = new Thickness(0, 0, 20, 20);
                    double scale = ((WorkingTableContainer.ActualWidth - 60) / CurrentWorkingTable.Width);
                    if (selectedFormat.HeightLimit > 0)
                    {
                        scale = ((WorkingTableContainer.ActualHeight - 60) / (selectedFormat.HeightLimit * 30));
                        if (scale * CurrentWorkingTable.Width > (WorkingTableContainer.ActualWidth - 60))
                            scale = ((WorkingTableContainer.ActualWidth - 60) / CurrentWorkingTable.Width);
                    }
                    CurrentWorkingTable.LayoutTransform = new ScaleTransform(scale, scale);
                    RulerScrollViewer.SetZoomFactor(WorkingTableContainer, scale);
                    // Scrolls back to the top so a new format starts from its first row, then lets
                    // the owner rearrange the images for that format.
                    WorkingTableContainer.ScrollToTop();
                    (Owner as MainWindow).OptimizeWorkingTable((SheetFormat)formato.SelectedItem, CurrentWorkingTable, true);                    
                }
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window when it was opened with ShowDialog and
            // reports cancellation.
            this.DialogResult = false;
        }

        private void CurrentWorkingTable_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // updateCoords is true only while the pointer is over the canvas, gating the ruler
            // marks in MouseMove.
            this.updateCoords = true;
        }

        private void CurrentWorkingTable_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.updateCoords)
            {
                // Position relative to the canvas is in its own unscaled coordinates, so the ruler
                // marks use table pixels, not screen pixels.
                Point P_ = e.GetPosition(CurrentWorkingTable);
                RulerScrollViewer.SetXMark(WorkingTableContainer, P_.X);
                RulerScrollViewer.SetYMark(WorkingTableContainer, P_.Y);                
            }
        }

        private void CurrentWorkingTable_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.updateCoords = false;
        }                        
    }
}
