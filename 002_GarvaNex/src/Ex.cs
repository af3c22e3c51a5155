/*
 * Defines SecurityId, an attached string property any DependencyObject can carry, defaulting to an
 * empty string and read or written through static Get and Set accessors.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarvaNex
{
    public class Ex : DependencyObject
    {
        public static readonly DependencyProperty SecurityIdProperty =
            DependencyProperty.RegisterAttached("SecurityId", typeof(string), typeof(Ex),
                                                new PropertyMetadata(""));
        public static string GetSecurityId(DependencyObject d)
        {
            return (string)d.GetValue(SecurityIdProperty);
        }
        public static void SetSecurityId(DependencyObject d, string value)
        {
            d.SetValue(SecurityIdProperty, value);
        }
    }
}
