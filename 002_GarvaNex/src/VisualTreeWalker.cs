/*
 * Finds the first element of a given type in the WPF visual tree by depth-first search.
 */
using System.Windows;
using System.Windows.Media;

namespace GarvaNex
{
    public static class VisualTreeWalker
    {
        /// <summary>
        /// The first descendant of type T, depth first, or null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // A matching child is returned before its own subtree is searched, so the first
                // branch's outermost match wins.
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
