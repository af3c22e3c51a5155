/*
 * Code-behind for a dialog whose two buttons only set DialogResult: true to confirm, false to
 * cancel. When the window was opened with ShowDialog, this closes it and ShowDialog returns that
 * value.
 */
using System.Windows;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per Duplica.xaml
    /// </summary>
    public partial class Duplica : Window
    {
        public Duplica()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void annulla_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
