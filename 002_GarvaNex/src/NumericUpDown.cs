/*
 * Integer spinner built in code: a TextBox with two RepeatButtons stacked in a two-row grid docked
 * to its right. The buttons step Value by one, while typed text reaches Value only when the box
 * loses focus or Enter is pressed, through Commit. The Value setter is the one path that rewrites
 * the text and raises ValueChanged, so button steps and committed typing behave alike.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GarvaNex
{
    /// <summary>
    /// Integer field with up and down buttons; ValueChanged is raised whenever Value changes.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        public delegate void ValueChangedH(object sender, EventArgs e);
        public event ValueChangedH ValueChanged;

        int _value = 0;
        TextBox text = new TextBox() { Text = "0", MinWidth = 40, VerticalContentAlignment = VerticalAlignment.Center };

        public NumericUpDown()
        {
            RepeatButton up = new RepeatButton() { Content = "▲", FontSize = 7 };
            RepeatButton down = new RepeatButton() { Content = "▼", FontSize = 7 };
            // RepeatButton keeps raising Click while held, so each repeat is one step.
            up.Click += (s, e) => Value++;
            down.Click += (s, e) => Value--;
            text.LostFocus += (s, e) => Commit();
            text.KeyDown += (s, e) => { if (e.Key == Key.Enter) Commit(); };
            UniformGrid buttons = new UniformGrid() { Rows = 2 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(text);
            Content = panel;
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // The text is rewritten before the equality check so a commit of the current value
                // still normalises the display, e.g. "007" shows as "7", without raising
                // ValueChanged.
                text.Text = value.ToString();
                if (_value == value) return;
                _value = value;
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        void Commit()
        {
            int v;
            // Text that does not parse as an int, such as "12a" or a number beyond int's range, is
            // dropped and the box shows the last good value again.
            if (int.TryParse(text.Text, out v)) Value = v;
            else text.Text = _value.ToString();
        }
    }
}
