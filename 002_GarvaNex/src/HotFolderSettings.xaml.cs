/*
 * A dialog window for hot folder settings. The constructor routes the system window commands to
 * handlers that close, maximize, minimize or restore this window. Two buttons end the dialog with
 * DialogResult true or false, one fills the path box from a folder picker, and one tests a shop
 * connection built from the username and password fields. The test message is translated through
 * the owner window, so the dialog must be shown with a MainWindow as its Owner.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using Bukimedia.PrestaSharp.Factories;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per HotFolderSettings.xaml
    /// </summary>
    public partial class HotFolderSettings : Window
    {
        public HotFolderSettings()
        {
            InitializeComponent();

            // Add material design window handlers for close, maximize and minimize
            this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            // The third argument is a CanExecute handler, which decides whether the command, and
            // any button bound to it, is enabled.
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // This is true only for CanResize and CanResizeWithGrip, so NoResize and CanMinimize
            // disable maximize and restore.
            e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Minimizing is allowed in every resize mode except NoResize.
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }

        // Handlers for material design window commands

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
        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog returns
            // this value to the caller.
            this.DialogResult = true;
        }

        private void button_Copy_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog openFolder = new System.Windows.Forms.FolderBrowserDialog();
            // If the picker is cancelled, the path box keeps its old text.
            if (openFolder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                hotfolderPath.Text = openFolder.SelectedPath;
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            //Tenta la connessione col sito se viene selezionato prestashop
            if ((comboBox.SelectedItem as string) == "ZenroVo")
            {
                bool connesso = false;

                try
                {
                    // The password field's text becomes a path segment of the base URL, and the
                    // username field is passed as the second argument.
                    ProductFactory pf = new ProductFactory("https://www.zenrovo.example/" + password.Text + "/api", username.Text, "");
                    // The test succeeds only if at least one product id comes back. Any exception
                    // is swallowed and leaves connesso false.
                    if (pf.GetIds().Count > 0)
                    {
                        connesso = true;
                    }
                    pf = null;
                }
                catch { }

                // A missing Owner makes the cast yield null and then throws
                // NullReferenceException. An Owner of another window type throws
                // InvalidCastException.
                MessageBox.Show(((MainWindow)this.Owner).translator.GetString(connesso ? "Connessione al sito effettuata con successo." : "Errore durante la connessione al sito. Verifica utente e password."), "", MessageBoxButton.OK, connesso ? MessageBoxImage.Information : MessageBoxImage.Error, MessageBoxResult.OK);
            }
        }
    }

}
