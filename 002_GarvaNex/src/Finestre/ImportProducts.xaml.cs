/*
 * Code-behind for a window that routes the standard close, maximize, minimize and restore commands
 * to this window and sets its title from App.programName. The CanExecute handlers use the window's
 * ResizeMode to decide which of these commands are enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GarvaNex.Finestre
{
    public partial class ImportProducts : Window
    {
        public ImportProducts()
        {
            InitializeComponent();

            // Bind the close, restore, minimize, and maximize commands:
            this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            // Maximize and Restore share one CanExecute test, so both are disabled together
            // whenever the window cannot be resized.
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));

            // The title is set after InitializeComponent, so it replaces any title given in the
            // markup.
            Title = App.programName;
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // With ResizeMode.CanMinimize this test passes while the resize test fails, so
            // minimizing stays enabled even when maximizing and restoring are not.
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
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

        private void button_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
