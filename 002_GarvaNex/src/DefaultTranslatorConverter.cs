/*
 * Applies the current translator to WPF controls that pass through a binding using this converter.
 * The control itself arrives as the value, its visible text is replaced in place, and the same
 * object is returned. TranslationService holds the translator that each conversion reads, so it
 * must be set before the converter runs; while it is null, controls pass through untouched.
 */
using System;
using System.Text;
using System.Windows.Data;
namespace GarvaNex
{
    /// <summary>
    ///Manage translation of all components during execution
    /// </summary>
    public static class TranslationService
    {
        /// <summary>
        /// Shared across the process; assigning a different translator affects only conversions
        /// made after that point.
        /// </summary>
        public static BelroTor.i18n CurrentTranslator { get; set; }
    }


    /// <summary>
    /// Class used to translate during binding 
    /// </summary>
    public class DefaultTranslatorConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (TranslationService.CurrentTranslator != null)
            {
             
                // The switch matches the exact runtime type name, so a class derived from Button
                // or TextBlock matches no case and is returned untranslated.
                switch (value.GetType().Name)
                {
                    case "Window":
                        (value as System.Windows.Window).Title = TranslationService.CurrentTranslator.GetString((value as System.Windows.Window).Title);
                        break;
                    case "Button":
                        // Only string content is translated, and buttons marked DontTranslate
                        // through ButtonExtensions are skipped.
                        if (!string.IsNullOrEmpty((value as System.Windows.Controls.Button).Content as string) && ButtonExtensions.GetDontTranslate(value as System.Windows.Controls.Button) != true)
                        {
                            System.Windows.Controls.Button b = value as System.Windows.Controls.Button;
                            System.Windows.Controls.TextBlock txt = new System.Windows.Controls.TextBlock();
                            txt.Text =TranslationService.CurrentTranslator.GetString((value as System.Windows.Controls.Button).Content as string);
                            txt.TextWrapping = System.Windows.TextWrapping.Wrap;
                            // The content becomes a wrapping TextBlock, so long translations wrap
                            // inside the button. A later pass finds non-string content and does
                            // not translate the text twice.
                            b.Content = txt;
                        }
                        break;
                    case "RepeatButton":
                        // Unlike Button, the translated string is stored directly as the content,
                        // without a wrapping TextBlock.
                        if (!string.IsNullOrEmpty((value as System.Windows.Controls.Primitives.RepeatButton).Content as string))
                        {
                            (value as System.Windows.Controls.Primitives.RepeatButton).Content = TranslationService.CurrentTranslator.GetString((value as System.Windows.Controls.Primitives.RepeatButton).Content as string);
                        }
                        break;

                     case "TextBlock":
                        if (ButtonExtensions.GetDontTranslate(value as System.Windows.Controls.TextBlock) != true)

                        {
                            // Text that has a binding is skipped, because assigning Text locally
                            // would override the bound value.
                            if ((value as System.Windows.Controls.TextBlock).GetBindingExpression(System.Windows.Controls.TextBlock.TextProperty) == null)
                            {
                                (value as System.Windows.Controls.TextBlock).Text = TranslationService.CurrentTranslator.GetString((value as System.Windows.Controls.TextBlock).Text);
                            }
                            
                          
                        }
                        break;
                    case "TabItem":
                        // Only string headers are translated; headers that hold elements are left
                        // as they are.
                        if ((value as System.Windows.Controls.TabItem).Header is string)
                            (value as System.Windows.Controls.TabItem).Header = TranslationService.CurrentTranslator.GetString((value as System.Windows.Controls.TabItem).Header as string);
                        break;
                    case "MenuItem":
                        if ((value as System.Windows.Controls.MenuItem).Header is string)
                            (value as System.Windows.Controls.MenuItem).Header = TranslationService.CurrentTranslator.GetString((value as System.Windows.Controls.MenuItem).Header as string);
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Translation runs in one direction only, so the value is passed back untouched.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
