/*
 * Adds z-order helpers for elements hosted in a Panel, setting the element's Panel.ZIndex just
 * above or just below all its siblings. Null elements and elements whose parent is not a Panel are
 * left unchanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelraRen.BookEditor.Controls.CS
{
    public static class CanvasExtensions
    {
        public static void BringToFront(this FrameworkElement element)
        {
            if (element == null) return;
            Panel parent = element.Parent as Panel;
            if (parent == null) return;
            try
            {
                // The element itself is excluded, so repeated calls do not keep raising its index;
                // siblings at 0, 3 and 5 give it 6. With no siblings, Max throws and the catch
                // leaves the index unchanged.
                var maxZ = parent.Children.OfType<UIElement>()
                    .Where(x => x != element)
                    .Select(x => Panel.GetZIndex(x))
                    .Max();
                Panel.SetZIndex(element, maxZ + 1);
            }
            catch (Exception)
            {
            }
        }
        public static void SendToBack(this FrameworkElement element)
        {
            if (element == null) return;
            Panel parent = element.Parent as Panel;
            if (parent == null) return;
            try
            {
                // Mirrors BringToFront: siblings at 0 and 3 give -1, and an element with no
                // siblings keeps its index.
                var minZ = parent.Children.OfType<UIElement>()
                    .Where(x => x != element)
                    .Select(x => Panel.GetZIndex(x))
                    .Min();
                Panel.SetZIndex(element, minZ - 1);
            }
            catch { }
        }
    }
}
