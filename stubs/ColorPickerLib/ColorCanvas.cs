// Stand-in for ColorPickerLib's ColorCanvas (the library is not served): a colour picker made of
// red, green and blue sliders over a swatch, with SelectedColor and the SelectedColorChanged event.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ColorPickerLib.Controls
{
    public class ColorCanvas : UserControl
    {
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent("SelectedColorChanged",
            RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorCanvas));

        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Color?),
            typeof(ColorCanvas), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        readonly Slider[] sliders = new Slider[3];
        readonly Border swatch = new Border() { Height = 30, Margin = new Thickness(0, 0, 0, 4), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        bool updating;

        public ColorCanvas()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(swatch);
            string[] names = { "R", "G", "B" };
            for (int i = 0; i < 3; i++)
            {
                DockPanel row = new DockPanel();
                row.Children.Add(new TextBlock() { Text = names[i], Width = 16 });
                sliders[i] = new Slider() { Minimum = 0, Maximum = 255, Value = 255, IsSnapToTickEnabled = true, TickFrequency = 1 };
                sliders[i].ValueChanged += (s, e) =>
                {
                    if (!updating)
                        SelectedColor = Color.FromRgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value);
                };
                row.Children.Add(sliders[i]);
                panel.Children.Add(row);
            }
            Content = panel;
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorCanvas c = (ColorCanvas)d;
            Color? color = (Color?)e.NewValue;
            c.swatch.Background = color.HasValue ? new SolidColorBrush(color.Value) : null;
            if (color.HasValue)
            {
                c.updating = true;
                c.sliders[0].Value = color.Value.R;
                c.sliders[1].Value = color.Value.G;
                c.sliders[2].Value = color.Value.B;
                c.updating = false;
            }
            c.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
        }
    }
}
