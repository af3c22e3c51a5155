/*
 * Code-behind for a dialog window with its own chrome buttons. It binds the system close,
 * maximize, minimize and restore commands to this window, enabling them according to ResizeMode,
 * and reports the user's choice through DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per SetLanguageWindow.xaml
    /// </summary>
    public partial class SetLanguageWindow : Window
    {
        public SetLanguageWindow()
        {
            InitializeComponent();

            //Pulsanti
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            // Maximize and restore share OnCanResizeWindow, so both stay disabled unless
            // ResizeMode allows resizing.
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        /// <summary>
        /// Unlike resizing, minimizing also stays enabled under ResizeMode.CanMinimize; only
        /// NoResize turns it off.
        /// </summary>
        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Minimiza solo si non è disabilitata
            e.CanExecute = ResizeMode != System.Windows.ResizeMode.NoResize;
        }
        /// <summary>
        /// Chiude la Finestra.
        /// </summary>
        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Massimizza la  Finestra.
        /// </summary>
        private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        /// <summary>
        /// Minimizza la Finestra.
        /// </summary>
        private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        /// <summary>
        /// Ripristina la Finestra.
        /// </summary>
        private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with ShowDialog returning false.
            DialogResult = false;
        }

        private void langList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
