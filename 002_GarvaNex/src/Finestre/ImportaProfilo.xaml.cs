/*
 * A dialog window for choosing ICC colour profiles. lstProfiles shows a list of CheckedListItem
 * rows, and the user can add a file to it through an OpenFileDialog. The caller learns the outcome
 * from DialogResult, which the two buttons set. The standard window commands are bound to this
 * window, and maximize and restore are enabled only when ResizeMode allows resizing.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace GarvaNex.Finestre
{
    public partial class ImportaProfilo : Window
    {
        public ImportaProfilo()
        {
            InitializeComponent();

            // Bind the close, restore, minimize, and maximize commands:
            this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));

            Title = App.programName;
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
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


        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also closes it and makes
            // ShowDialog return true.
            this.DialogResult = true;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {

            // Setting it to false closes the dialog the same way and makes ShowDialog return
            // false.
            this.DialogResult = false;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "ICC Profiles|*.icc";
            if (dlg.ShowDialog() == true)
            {
                // A file already inside PrinterManager.colorProfilesDir is not added. The folder
                // path is compared as an exact string, so a path written differently for the same
                // folder counts as outside it.
                if(Path.GetDirectoryName(dlg.FileName) != PrinterManager.colorProfilesDir)
                {
                    // Expects ItemsSource to hold a List<CheckedListItem> already. The new row is
                    // appended to that same list, stores the full path as Id, and starts checked.
                    var items = this.lstProfiles.ItemsSource as List<CheckedListItem>;
                    items.Add(new CheckedListItem()
                    {
                        Id = dlg.FileName,
                        IsChecked = true,
                        Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName)
                    }
                    );
                    // List<T> raises no change notifications, so the source is cleared and then
                    // reassigned to make the control rebuild its rows and show the new entry.
                    this.lstProfiles.ItemsSource = null;
                    this.lstProfiles.ItemsSource = items;
                }
            }
        }
    }
    
    /// <summary>
    /// One row of the profile list: Id is the full path for files added by this dialog, Name is the
    /// file name without extension shown to the user, and IsChecked is the row's selection state.
    /// </summary>
    public class CheckedListItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
    }
}
