using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace GarvaNex
{
    /// <summary>
    /// Receipt settings and price list. The caller puts a copy of the default model in
    /// tbPersonalizzazioneScontrino and abilita, and a copy of price list 1 in listino; OK saves
    /// them, Annulla drops them.
    /// </summary>
    public partial class StampaScontrino : Window
    {
        public StampaScontrino()
        {
            InitializeComponent();
            stampante.ItemsSource = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            // Every edit of the model redraws the preview once the binding has written it.
            RoutedEventHandler changed = (s, e) => Dispatcher.BeginInvoke(new Action(GeneraAnteprima));
            tbPersonalizzazioneScontrino.AddHandler(TextBoxBase.TextChangedEvent, changed);
            tbPersonalizzazioneScontrino.AddHandler(Selector.SelectionChangedEvent, changed);
        }

        /// <summary>
        /// Draws the receipt as it will print, for the first product of the price list and
        /// quantity 1, at 100 pixels per inch, the unit of the printer's graphics.
        /// </summary>
        public void GeneraAnteprima()
        {
            ModelloRicevuta m = tbPersonalizzazioneScontrino.DataContext as ModelloRicevuta;
            if (m == null) return;
            ListinoProdotto prodotto = RicevutaManager.getListino(1).FirstOrDefault() ?? new ListinoProdotto(TranslationService.CurrentTranslator.GetString("Prodotto"), 0, "");
            int w = Math.Max(1, (int)(m.width / 2.54 * 100)), h = Math.Max(1, (int)(m.height / 2.54 * 100));
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h))
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.SetResolution(100, 100);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.White);
                    RicevutaManager.PreparaRicevuta(g, m, prodotto, 1);
                }
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                anteprima.Source = img;
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            ModelloRicevuta m = (ModelloRicevuta)tbPersonalizzazioneScontrino.DataContext;
            RicevutaManager.SetModello(m, "default");
            RicevutaManager.defaultModel = m;
            listino.CommitEdit(DataGridEditingUnit.Row, true);
            RicevutaManager.setListino(listino.Items.OfType<ListinoProdotto>().ToList(), 1);
            this.DialogResult = true;
        }

        private void annulla_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
