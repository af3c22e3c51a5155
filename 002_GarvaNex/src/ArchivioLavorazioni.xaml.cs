/*
 * Window that shows the job archive folder. It displays the path held in the static
 * ArchiveManager.archiveDir and lists that folder's direct subfolders, headed by a translated
 * catch-all entry. Custom caption buttons reach the standard window operations through system
 * command bindings. The change button lets the user pick another folder, which replaces the shared
 * archive path and reloads the list.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace GarvaNex
{
    public partial class ArchivioLavorazioni : Window
    {
        public ArchivioLavorazioni()
        {
            InitializeComponent();

            // Binds the standard window commands to this window so templated caption buttons work;
            // maximize and restore share one can-execute check.
            this.CommandBindings.Add(new System.Windows.Input.CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));

            ReloadWorks();
        }

        private void ReloadWorks()
        {
            // When the archive folder is missing the method returns before touching the controls,
            // so the path box and list keep whatever they showed before.
            if (!Directory.Exists(ArchiveManager.archiveDir))
            {
                return;
            }
            txtArchivePos.Text = ArchiveManager.archiveDir;

            lstSubFolders.Items.Clear();
            // The first entry is the translated "Tutti" item, so real subfolders start at index 1.
            lstSubFolders.Items.Add(TranslationService.CurrentTranslator.GetString("Tutti"));
            foreach (string d in Directory.GetDirectories(ArchiveManager.archiveDir))
            {
                // Only the last path segment is shown, so a subfolder ending in Clienti is listed
                // as Clienti.
                lstSubFolders.Items.Add(System.IO.Path.GetFileName(d));
            }
        }
        #region Window resizing

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Maximize and restore need a resizable mode, while minimize only needs a mode other
            // than NoResize, so CanMinimize allows minimizing but not resizing.
            e.CanExecute = this.ResizeMode == System.Windows.ResizeMode.CanResize || this.ResizeMode == System.Windows.ResizeMode.CanResizeWithGrip;
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.ResizeMode != System.Windows.ResizeMode.NoResize;
        }



        void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
        void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }
        void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }
        #endregion

        private void btnCambia_Click(object sender, RoutedEventArgs e)
        {
            // The default button is No, so pressing Enter keeps the current folder; the chosen
            // path goes into the static archive setting, which every reader of
            // ArchiveManager.archiveDir then sees.
            if (MessageBox.Show(TranslationService.CurrentTranslator.GetString("Attenzione. Cambiando il percorso fisico non visualizzerai più i lavori salvati. Per rivedere i lavori, dovrai cambiare nuovamente la cartella. Continuare?"), "", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                System.Windows.Forms.FolderBrowserDialog f = new System.Windows.Forms.FolderBrowserDialog();
                if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ArchiveManager.archiveDir = f.SelectedPath;
                    ReloadWorks();
                }
            }
        }
    }
}
