/*
 * Start-up licence dialog offering try, buy or activate. Each button stores its choice in Response
 * and sets DialogResult to true, which closes a window opened with ShowDialog so the caller can
 * then read Response. Closing the window any other way leaves Response at None. The caption
 * buttons are routed through the standard system window commands.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;


namespace GarvaNex
{
    /// <summary>
    /// Interaction logic for WelcomeLicense.xaml
    /// </summary>
    public partial class WelcomeLicense : Window
    {

        /// <summary>
        /// Stays None unless one of the three buttons was pressed.
        /// </summary>
        public UserActionResponse Response = UserActionResponse.None;


        public WelcomeLicense()
        {
            InitializeComponent();

            // Maximize and restore share OnCanResizeWindow, so both are disabled unless ResizeMode
            // allows resizing; minimize is allowed for every mode except NoResize.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
            this.Closing += new System.ComponentModel.CancelEventHandler(about_Closing);
            this.Loaded += WelcomeLicense_Loaded;
            this.Title = App.programName;
            // Any failure while setting the logo is ignored, leaving the image as the XAML defines
            // it.
            try {
                if (App.LogoImage != null)
                {
                    image.Source = App.LogoImage;
                }
            }
            catch { }
        }

        private void WelcomeLicense_Loaded(object sender, RoutedEventArgs e)
        {
            // Done on Loaded because it needs Owner. The window must be owned by a MainWindow,
            // whose translator supplies the label placed before the entry assembly's version.
            this.productVersion.Text = (this.Owner as MainWindow).translator.GetString("versione") + " " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        private void about_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void tryButton_Click(object sender, RoutedEventArgs e)
        {
            Response = UserActionResponse.Try;
            // Setting DialogResult closes the dialog; WPF allows this only on a window shown with
            // ShowDialog.
            this.DialogResult = true;

        }

        private void buyButton_Click(object sender, RoutedEventArgs e)
        {
            Response = UserActionResponse.Buy;
            this.DialogResult = true;
        }
        private void activateLic_Click(object sender, RoutedEventArgs e)
        {
            Response = UserActionResponse.ActivateLicense;
            this.DialogResult = true;
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip);
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ResizeMode != ResizeMode.NoResize);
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





    }
}
