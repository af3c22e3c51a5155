/*
 * Attached property that caps a ComboBox drop-down at a number of items: once set, the box's
 * DropDownOpened event recomputes MaxDropDownHeight from the height of the first item container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarvaNex
{
    public class ComboBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty MaxDropDownItemsProperty =
        DependencyProperty.RegisterAttached(
            "MaxDropDownItems",
            typeof(int),
            typeof(ComboBoxHelper),
            new PropertyMetadata
            {
                PropertyChangedCallback = delegate(DependencyObject obj, DependencyPropertyChangedEventArgs e)
                { 
                    // The cast requires the property to be set on a ComboBox; if its list is
                    // already open the height is updated at once.
                    ComboBox box = (ComboBox)obj;
                    box.DropDownOpened += UpdateHeight;

                    if (box.IsDropDownOpen)
                        UpdateHeight(box, null);
                }
            }
        );

        public static int GetMaxDropDownItems(DependencyObject obj)
        {
            return (int)obj.GetValue(MaxDropDownItemsProperty);
        }

        public static void SetMaxDropDownItems(DependencyObject obj, int value)
        {
            obj.SetValue(MaxDropDownItemsProperty, value);
        }

        private static void UpdateHeight(object sender, System.EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            // Deferred to Input priority so the item containers exist and have been measured; with
            // 22-unit items and a value of 8 the limit becomes 176, and with no first container or
            // a zero height the limit stays as it was.
            box.Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(delegate
            {
                UIElement container = box.ItemContainerGenerator.ContainerFromIndex(0) as UIElement;
                if (container != null && container.RenderSize.Height > 0)
                    box.MaxDropDownHeight = container.RenderSize.Height * GetMaxDropDownItems(box);
            }));
        }
    }
}
