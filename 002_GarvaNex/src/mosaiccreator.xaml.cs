/*
 * Shows a user-picked image split into a grid of printable pieces and exports those pieces as
 * files. On load it fills the sheet-format list and opens the file dialog at once. Picking a file
 * sizes and centres the window against its Owner, then applies the current grid settings. Apply
 * parses the row, column, size and border fields into MosaicCanvasContainer and redraws it. The
 * code reads Owner's size and casts Owner to MainWindow, so Owner has to be set before the window
 * loads.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per MosaicCreator.xaml
    /// </summary>
    public partial class MosaicCreator : Window
    {
        public MosaicCreator()
        {
            InitializeComponent();
            // Releases the container's memory whenever the window closes, whatever the reason.
            this.Closing += MosaicCreator_Closing;
        }

        void MosaicCreator_Closing(object sender, CancelEventArgs e)
        {
            MosaicCanvasContainer.FreeMemory();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {

            Microsoft.Win32.OpenFileDialog ofdiag = new Microsoft.Win32.OpenFileDialog();
            if (ofdiag.ShowDialog() == true)
            {
                // The sizing runs as queued dispatcher work, so it happens after the dialog has
                // returned rather than inside the click.
                this.Dispatcher.BeginInvoke(
                    new Action( () => {
                        MosaicCanvasContainer.SetFileName(ofdiag.FileName);
                        // Width is 80% of the owner's width, and height follows the image's aspect
                        // ratio; for example, owner 1000 wide and a 400x300 container give
                        // 800x600.
                        this.Width = Owner.ActualWidth * 0.8;
                        this.Height = this.Width * (MosaicCanvasContainer.Height / MosaicCanvasContainer.Width);
                        // If the result is taller than 95% of the owner, it is refitted to 80% of
                        // the owner's height, with width again taken from the aspect ratio.
                        if (Height > Owner.ActualHeight * 0.95)
                        {
                            Height = Owner.ActualHeight * 0.8;
                            Width = Height * (MosaicCanvasContainer.Width / MosaicCanvasContainer.Height);
                        }

                        ResizeAuto(grdauto);
                        this.Left = Owner.Left + (Owner.ActualWidth - Width) / 2.0;
                        this.Top = Owner.Top + (Owner.ActualHeight - Height) / 2.0;
                        // Re-applies the grid so the new image is cut with the current settings.
                        button_applica_Click(button_applica, new RoutedEventArgs());
                    }));
            }
        }

        #region Based Mosaic
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeAuto(sender);
        }

        private void ResizeAuto(object sender)
        {
            // Fits to the grid's width minus 200, then to its height minus 20 if that is tighter.
            // For example, a 1200x700 grid and a 1000x800 container give 1.0 at first, then
            // 680/800 = 0.85.
            double scaling = (grdauto.ActualWidth - 200) / MosaicCanvasContainer.Width;
            if (MosaicCanvasContainer.Height * scaling > grdauto.ActualHeight - 20)
            {
                scaling = (grdauto.ActualHeight - 20) / MosaicCanvasContainer.Height;
            }
            // LayoutTransform is used, so the scaled size also drives layout; the sender argument
            // is not used.
            MosaicCanvasContainer.LayoutTransform = new ScaleTransform(scaling, scaling);
        }

        private void button_applica_Click(object sender, RoutedEventArgs e)
        {
            // Returns early while any field is still null, as can happen when a text-change
            // handler fires before every named element exists.
            if (righe == null || colonne == null || altezza == null ||
                fbase == null || spessore == null || retro == null) return;


            int r = 0;
            int c = 0;
            // If any field fails to parse, the method returns silently and the container keeps its
            // previous settings.
            if (int.TryParse(righe.Text, out r) &&
                int.TryParse(colonne.Text, out c))
            {
                double b = 0, a = 0, s = 0, br = 0;
                if (double.TryParse(fbase.Text, out b) &&
                    double.TryParse(altezza.Text, out a) &&
                    double.TryParse(spessore.Text, out s) &&
                    double.TryParse(retro.Text, out br))
                {
                    MosaicCanvasContainer.row_pieces = r;
                    MosaicCanvasContainer.col_pieces = c;
                    MosaicCanvasContainer.default_piece_width = b;
                    MosaicCanvasContainer.default_piece_height = a;
                    MosaicCanvasContainer.border = s;
                    MosaicCanvasContainer.backborder = br;
                    // Scaling is reset to 1 before every Apply(true).
                    MosaicCanvasContainer.defaultScaling = 1;
                    MosaicCanvasContainer.Apply(true);
                }
            }

        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cmbFormats.ItemsSource = FormatManager.GetFormats();
            button_Click(button, new RoutedEventArgs());
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            var fbr = new System.Windows.Forms.FolderBrowserDialog();
            if(fbr.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                busy.Visibility = System.Windows.Visibility.Visible;
                busytext.Text = ((MainWindow)Owner).translator.GetString("Sto generando i file");

                this.Dispatcher.BeginInvoke(
                    new Action(
                    () =>
                    {
                        // Rendering is queued at Background priority after the busy overlay is
                        // made visible. An empty array of returned file names counts as a failed
                        // export.
                        string[] files = MosaicCanvasContainer.RenderPieces(fbr.SelectedPath, "%n_P%idi%t_F%fwx%fh_(T%scm)");
                        busy.Visibility = System.Windows.Visibility.Hidden;
                        if (files.Length > 0)
                        {
                            var resul = MessageBox.Show(((MainWindow)Owner).translator.GetString("Esportazione mosaico o quadro completata. Vuoi aggiungere le stampe al tavolo di lavoro?"), "",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                            if (resul == MessageBoxResult.Yes)
                            {
                                // On Yes, each exported file is queued on the owning MainWindow.
                                foreach (var filename in files)
                                {
                                    ((MainWindow)Owner).MettiInCoda(filename);
                                }
                            }
                        }
                        else
                        {
                            var resul = MessageBox.Show(((MainWindow)Owner).translator.GetString("Esportazione mosaico o quadro non andata a buon fine. C'è stato qualche problema. Prova a scegliere un'altra cartella dopo aver cliccato su Esporta nuovamente."), "",
                                    MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                        }
                    }
                    ), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void cmbFormats_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(e.AddedItems.Count > 0)
            {
                // Choosing a sheet format overwrites the base and height fields with its
                // dimensions.
                SheetFormat format = (SheetFormat)e.AddedItems[0];
                fbase.Text = format.Width.ToString();
                altezza.Text = format.Height.ToString();
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Swaps base and height, switching between portrait and landscape.
            string t = fbase.Text;
            fbase.Text = altezza.Text;
            altezza.Text = t;
        }

        private void righe_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit re-runs apply, so the preview follows the fields as they are typed.
            button_applica_Click(button_applica, new RoutedEventArgs());
        }

        private void button_chiudere_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
