using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace GarvaNex
{
    /// <summary>
    /// Receipt for the product in mdl: the user sets the quantity, the total follows quantity
    /// times the product's price and can be edited.
    /// </summary>
    public partial class StampaRicevuta : Window
    {
        public static ListinoProdotto mdl;

        public StampaRicevuta()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                descrizione.Text = mdl.description;
                AggiornaTotale();
            };
        }

        private void AggiornaTotale()
        {
            int q;
            if (mdl != null && totale != null && int.TryParse(qta.Text, out q))
                totale.Text = (q * mdl.basePrice).ToString("C", CultureInfo.CurrentCulture);
        }

        private void qta_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded) AggiornaTotale();
        }

        /// <summary>
        /// Closes with true only when the quantity is a whole number and the total an amount, the
        /// forms the caller reads back.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e)
        {
            int q;
            double t;
            if (!int.TryParse(qta.Text, out q) || !double.TryParse(totale.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out t))
            {
                MessageBox.Show(TranslationService.CurrentTranslator.GetString("Quantità o totale non validi."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            this.DialogResult = true;
        }

        private void annulla_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
