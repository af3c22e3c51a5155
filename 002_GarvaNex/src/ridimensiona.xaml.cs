/*
 * Dialog window that closes through two buttons, setting DialogResult to true for one and false
 * for the other so the caller of ShowDialog reads the choice.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per Ridimensiona.xaml
    /// </summary>
    public partial class Ridimensiona : System.Windows.Window
    {
        public Ridimensiona()
        {
            InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void button_Copy_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
