/*
 * Declares two attached boolean flags, AccentColorForButton and DontTranslate, both false unless
 * set, with the static Get and Set accessors XAML needs to read and assign them on any UIElement.
 */
using System.Windows;

namespace GarvaNex
{
    public class ButtonExtensions : DependencyObject
    {
        public static readonly DependencyProperty AccentColorForButtonProperty =
            DependencyProperty.RegisterAttached("AccentColorForButton", typeof(bool), typeof(ButtonExtensions), new PropertyMetadata(false));

        public static void SetAccentColorForButton(UIElement element, bool value)
        {
            element.SetValue(AccentColorForButtonProperty, value);
        }

        public static bool GetAccentColorForButton(UIElement element)
        {
            return (bool)element.GetValue(AccentColorForButtonProperty);
        }

        public static readonly DependencyProperty DontTranslateProperty =
            DependencyProperty.RegisterAttached("DontTranslate", typeof(bool), typeof(ButtonExtensions), new PropertyMetadata(false));

        public static void SetDontTranslate(UIElement element, bool value)
        {
            element.SetValue(DontTranslateProperty, value);
        }

        public static bool GetDontTranslate(UIElement element)
        {
			// A null element reads as false here, whereas GetAccentColorForButton has no such
			// check.
			if(element == null)
				return false;
            return (bool)element.GetValue(DontTranslateProperty);
        }
    }
}
