/*
 * Sets the page size of the owner window's photo page, either starting a blank custom page or
 * stretching an existing template's images to the new size. On load it fills the format list and
 * the unit label from FormatManager. Picking a format copies its height, width and dpi into the
 * text boxes, which the user may then edit. The confirm button converts the entered size to
 * centimeters, applies it to the owner's page, then either clears the page or resizes the template
 * content, and closes the dialog with a true result. The code expects Owner to be a MainWindow.
 */
namespace GarvaNex {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    
    
    /// <summary>
    /// NuovoDocumento
    /// </summary>
    public partial class NuovoDocumento : System.Windows.Window {
        
        /// <summary>
        /// When false, confirming replaces the page with an empty custom model. When true, the
        /// existing template content is kept and resized to the new page size.
        /// </summary>
        public bool ResizeTemplate { get; set; } = false;
        public NuovoDocumento() {
            InitializeComponent();
            // Binds the system window commands so window buttons can close, maximize, minimize and
            // restore. Maximize and restore are enabled only when the window is resizable, and
            // minimize whenever ResizeMode is not NoResize.
            this.CommandBindings.Add(new System.Windows.Input.CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            this.CommandBindings.Add(new System.Windows.Input.CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            this.CommandBindings.Add(new System.Windows.Input.CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            this.CommandBindings.Add(new System.Windows.Input.CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
        }

        private void OnCanResizeWindow(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            e.CanExecute = (this.ResizeMode == System.Windows.ResizeMode.CanResize || this.ResizeMode == System.Windows.ResizeMode.CanResizeWithGrip);
        }

        private void OnCanMinimizeWindow(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            e.CanExecute = (this.ResizeMode != System.Windows.ResizeMode.NoResize);
        }

        /// <summary> 
        /// Handles the Close command executing on this Window. 
        /// </summary> 
        private void OnCloseWindow(object target, System.Windows.Input.ExecutedRoutedEventArgs e) {
            SystemCommands.CloseWindow(this);
        }

        /// <summary> 
        /// Handles the Maximize command executing on this Window. 
        /// </summary> 
        private void OnMaximizeWindow(object target, System.Windows.Input.ExecutedRoutedEventArgs e) {
            SystemCommands.MaximizeWindow(this);
        }

        /// <summary> 
        /// Handles the Minimize command executing on this Window. 
        /// </summary> 
        private void OnMinimizeWindow(object target, System.Windows.Input.ExecutedRoutedEventArgs e) {
            SystemCommands.MinimizeWindow(this);
        }

        /// <summary> 
        /// Handles the Restore command executing on this Window. 
        /// </summary> 
        private void OnRestoreWindow(object target, System.Windows.Input.ExecutedRoutedEventArgs e) {
            SystemCommands.RestoreWindow(this);
        }

        
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            formatiPredefiniti.ItemsSource = FormatManager.GetFormats();
            // The unit label is the translation of the default measure unit's enum name. If
            // translator is null, the text becomes null.
            um.Text = (this.Owner as MainWindow).translator?.GetString(FormatManager.DefaultMeasureUnit.ToString());
        }

        private void formatiPredefiniti_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // Only the first newly selected format is used; clearing the selection leaves the
            // fields as they are.
            if (e.AddedItems.Count > 0) {
                var i = e.AddedItems[0] as SheetFormat;

                altezza.Text = i.Height.ToString();
                larghezza.Text = i.Width.ToString();
                dpi.Text = i.dpi.ToString();
            }
        }

        private void button_Click(object sender, System.Windows.RoutedEventArgs e) {
            var pp1 = (this.Owner as MainWindow).pp1;
            var ppContainer = (this.Owner as MainWindow).ppContainer;

            // Dots become commas before parsing with the current culture, so a value such as 21.5
            // is read as intended where the comma is the decimal separator.
            var largh = double.Parse(larghezza.Text.Replace(".", ","));
            var alt  = double.Parse(altezza.Text.Replace(".", ","));

            // Converts to centimeters: 8.5 inches becomes 21.59 cm and 210 mm becomes 21 cm, while
            // centimeter input passes through unchanged.
            if (FormatManager.DefaultMeasureUnit == MeasureUnit.Inches) {
                largh *= 2.54;
                alt *= 2.54;
            }
            if (FormatManager.DefaultMeasureUnit == MeasureUnit.Millimeters) {
                largh /= 10;
                alt /= 10;
            }

            pp1.PageSizeCentimeters = new System.Windows.Size(largh, alt);
            // For a new page, marks it as a custom user model, takes the DPI from the field, drops
            // the display layer, persistent layer and mask, removes every child and resets the
            // background.
            if (this.ResizeTemplate == false) {
                MelraRen.BookEditor.Controls.CS.PhotoPage.SetIsCustomUserModel(pp1, true);
                pp1.OutputDPI = int.Parse(dpi.Text);
                pp1.SetDisplayLayer(null);
                pp1.LayerDisplayPersistent = null;
                pp1.LayerMask = null;


                pp1.Children.Clear();
                pp1.Background = MainWindow.GetBackground(pp1);
            }
            else ////////ridimensiona template
            {
                if (pp1.Children.Count > 0) {
                    try {
                        foreach (FrameworkElement frameworkElement in pp1.Children) {
                            // Only grids whose first child is an Image and that are flagged as
                            // part of the template are stretched to the page's Width and Height,
                            // with their image matched to the grid.
                            if (frameworkElement.GetType() == typeof(Grid) && ((Grid)frameworkElement).Children[0].GetType() == typeof(Image)) {
                                var grid = (Grid)frameworkElement;

                                if (MelraRen.BookEditor.Controls.CS.PhotoPage.GetIsPartOfTemplate(grid)) {
                                    grid.Width = pp1.Width;
                                    grid.Height = pp1.Height;
                                    var img = (Image)grid.Children[0];

                                    img.Width = grid.Width;
                                    img.Height = grid.Height;

                                    // AdattaDistorci is applied only to images not flagged for
                                    // distortion; then the image position is reset and the change
                                    // is signalled.
                                    if (!MelraRen.BookEditor.Controls.CS.PhotoPage.GetDistorci(img))
                                        pp1.AdattaDistorci(grid);

                                    MelraRen.BookEditor.Controls.CS.PhotoPage.ResetImagePos(img, grid);
                                    pp1.FireImageObjectChanged(grid);
                                }
                            }
                            // Images placed directly on the page are set to fill it from the
                            // top-left corner and are laid out again at once.
                            if (frameworkElement.GetType() == typeof(Image)) {
                                var img = (Image)frameworkElement;


                                img.Width = pp1.Width;
                                img.Height = pp1.Height;

                                Canvas.SetLeft(img, 0);
                                Canvas.SetTop(img, 0);

                                img.Stretch = Stretch.Fill;
                                img.InvalidateArrange();
                                img.InvalidateMeasure();
                                img.InvalidateVisual();
                                img.UpdateLayout();
                            }
                        }
                    }
                    catch {
                    }
                }
            }
            // Setting a different value first makes the final 0.95 a real change, even when the
            // zoom was already 0.95, so the container refreshes for the new page size.
            ppContainer.ZoomValue = 0.1;
            ppContainer.ZoomValue = 0.95;

            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void button_Copy_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Cancelling closes the dialog with a false result and leaves the page untouched.
            this.DialogResult = false;
        }
    }
}
