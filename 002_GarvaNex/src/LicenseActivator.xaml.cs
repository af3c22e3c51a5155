/*
 * Activation dialog that asks either for a serial number or for contact details and checks only
 * the fields of the chosen option. It reports the choice through the public Response field after
 * closing with OK. The constructor binds the standard window system commands so that elements in
 * the XAML can close, maximize, minimize or restore the window, with CanExecute checks that follow
 * ResizeMode. The caller shows it with ShowDialog, since setting DialogResult closes the window
 * and is allowed only on a modal dialog.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace GarvaNex
{
    /// <summary>
    /// Логика взаимодействия для LicenseActivator.xaml
    /// </summary>
    public partial class LicenseActivator : Window
    {
        /// <summary>
        /// Stays None unless OK passes validation. If neither option is checked, OK still closes
        /// the window with DialogResult true and Response None.
        /// </summary>
        public UserActivationType Response = UserActivationType.None;
        public LicenseActivator()
        {
            InitializeComponent();
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));

            Closing += WelcomeLicense_Closing;

            this.Title = App.programName;

            try
            {
                // A failure while setting the logo is swallowed, so the dialog still opens without
                // it.
                if (App.LogoImage != null)
                {
                    image.Source = App.LogoImage;
                }
            }
            catch { }
        }

        private void WelcomeLicense_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void button_Click_1(object sender, RoutedEventArgs e)
        {

            // Each checked option validates only its own fields. On a failure it shows a
            // translated message and returns without closing. Whitespace-only input counts as
            // empty because of Trim.
            if (this.haveSerial?.IsChecked == true)
            {
                if (serialNumber.Text.Trim() == "")
                {
                    MessageBox.Show(TranslationService.CurrentTranslator.GetString("Il numero di serie inserito non è corretto. Riprovare."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                    return;
                }

                Response = UserActivationType.SerialNumber;
            }
            if (this.notHaveSerial?.IsChecked == true)
            {
                if (surName.Text.Trim() == "" || Nome.Text.Trim() == "" || emailAddress.Text.Trim() == "" || telephone.Text.Trim() == "")
                {
                    MessageBox.Show(TranslationService.CurrentTranslator.GetString("Si prega di compilare tutti i campi."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                    return;
                }

                Response = UserActivationType.NoSerialNumber;
            }
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void haveSerial_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                serialNumber.Focus();
            }
            catch { }
        }

        private void notHaveSerial_Checked(object sender, RoutedEventArgs e)
        {
            // Clears any typed serial so that switching options does not leave stale text behind.
            serialNumber.Text = "";
            emailAddress.Focus();
        }

        #region Commands
        /// <summary>
        /// Maximize and restore are enabled only in the two resizable modes. Minimize, below, is
        /// also allowed under CanMinimize.
        /// </summary>
        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
        }


        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }
        // Command to close the Window
        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        // Command to maximize the Window
        private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e)
        {

            SystemCommands.MaximizeWindow(this);

        }

        // Command to minimize the Window
        private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        // Command to set the Window state to Normal
        private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        #endregion

    }
}
