/*
 * Edits the text and look of one TextBlock through this panel's controls. The constructor copies
 * the block's text, size, weight, style, colour, font, alignment and a scale-based spacing value
 * into the controls while isChanging is set, so the change handlers that fire during that loading
 * don't write anything back. After that, every control handler goes through ValueChanged. It
 * copies all control values onto the block at once, resizes the block to its measured text and
 * asks a PhotoPage parent to lay it out again.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MelraRen.BookEditor.Controls.CS;
using System.ComponentModel.Design;
using Color = System.Windows.Media.Color;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using GarvaNex.ImagingWrapper;
using System.Windows.Markup;

namespace GarvaNex
{
    /// <summary>
    /// Interaction logic for TextPanel.xaml
    /// </summary>
    public partial class TextPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The TextBlock being edited; when it is null, the handlers and ValueChanged change
        /// nothing.
        /// </summary>
        TextBlock _el = null;
        /// <summary>
        /// True while the constructor fills the controls; ValueChanged does nothing while it is
        /// set.
        /// </summary>
        bool isChanging = false;

        /// <summary>
        /// Alignment chosen by the buttons. No control holds it, so it lives here and is applied to
        /// the block on each ValueChanged; it starts as the block's own alignment.
        /// </summary>
        private TextAlignment _allineamento = TextAlignment.Center;

        public TextPanel(TextBlock element)
        {
            this.InitializeComponent();
            _el = element;
            textBox.TextChanged += TextBox_TextChanged;
            fontsize.ValueChanged += Fontsize_ValueChanged;
            fontkern.ValueChanged += Fontkern_ValueChanged;
            // The handlers hooked above fire as the controls are set below; this flag keeps them
            // from writing half-loaded values back to the block.
            isChanging = true;
            if (_el != null)
            {
                fontsize.Value = (int)_el.FontSize;
                // Makes sure a ScaleTransform text effect exists, because the spacing control
                // works only by changing the ScaleX of such an effect.
                if (_el.TextEffects.Count == 0)
                {
                    TextEffect nt = new TextEffect();
                    nt.PositionStart = 0;
                    nt.PositionCount = _el.Text.Length;
                    nt.Transform = new ScaleTransform(1, 1);
                    _el.TextEffects.Add(nt);
                }
                foreach (TextEffect te in _el.TextEffects)
                {
                    if (te.Transform != null && te.Transform.GetType() == typeof(ScaleTransform))
                    {
                        // Each ScaleTransform effect is stretched to cover the whole current text.
                        te.PositionStart = 0;
                        te.PositionCount = _el.Text.Length;
                        // Spacing is (ScaleX - 1) * 100, truncated: ScaleX 1.1 gives 10 and 0.95
                        // gives -5. With several such effects, the last one sets the value.
                        fontkern.Value = (int)((-1 + (te.Transform as ScaleTransform).ScaleX) * 100);
                    }
                }
                // Gives the block a brush before it is shown in the colour swatch and later copied
                // back by ValueChanged.
                if (_el.Foreground == null ) _el.Foreground = new SolidColorBrush(Colors.Black);
                grassetto.IsChecked = _el.FontWeight == FontWeights.Bold;
                corsivo.IsChecked = _el.FontStyle == FontStyles.Italic;
                selectedColor.Background = _el.Foreground;
                textBox.Text = _el.Text;
                tipoCarattere.SelectedItem = _el.FontFamily;
                _allineamento = _el.TextAlignment;
            }
            isChanging = false;
        }

        private void Fontkern_ValueChanged(object sender, EventArgs e)
        {
            if (_el != null)
            {
               
                ValueChanged();
            }
        }

        /// <summary>
        /// Measures the text with FormattedText for the given font and pads it by 10 in width and 3
        /// in height. For example, text measuring 120 x 20 gives 130 x 23, which ValueChanged uses
        /// as the block's fixed size.
        /// </summary>
        private Size GetFontSize(string txt, System.Windows.Media.FontFamily fnt, System.Windows.FontWeight fw, System.Windows.FontStyle fs, double fsz)
        {
            Size tmp = new Size();
            dynamic tmpLbl = new System.Windows.Media.FormattedText(txt, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(fnt, fs, fw, System.Windows.FontStretches.Normal), fsz, System.Windows.Media.Brushes.Black);
            tmp.Width = (tmpLbl.Width + 10);
            tmp.Height = (tmpLbl.Height + 3);
            tmpLbl = null;
            return tmp;
        }

        private void ValueChanged()
        {
            if (isChanging == false && _el != null)
            {
                // Every property is rewritten, not only the one that changed, so each handler can
                // simply call this method.
                _el.Text = textBox.Text;
                _el.Foreground = selectedColor.Background;
                _el.FontWeight = grassetto.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
                _el.FontStyle = corsivo.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
                _el.FontFamily = (System.Windows.Media.FontFamily)tipoCarattere.SelectedItem;
                _el.FontSize = (double)fontsize.Value;
                // Reverses the constructor's mapping: a value of 10 gives ScaleX 1.1 and -5 gives
                // 0.95. PositionCount follows the new text length so the scaling covers every
                // character.
                double fontKern = fontkern.Value / 100d;
                foreach (TextEffect te in _el.TextEffects)
                {
                    if (te.Transform != null && te.Transform.GetType() == typeof(ScaleTransform))
                    {
                        (te.Transform as ScaleTransform).ScaleX = 1 + fontKern;
                        te.PositionCount = _el.Text.Length;
                    }
                }
                
                TextOptions.SetTextFormattingMode(_el, TextFormattingMode.Ideal);
                TextBlock lbl = _el;
                lbl.TextAlignment = _allineamento;
                // The block gets a fixed size from this measurement, so its box keeps matching the
                // text after each change of text or font.
                Size sz = GetFontSize(lbl.Text, lbl.FontFamily, lbl.FontWeight, lbl.FontStyle, lbl.FontSize);
                lbl.Width = sz.Width;
                lbl.Height = sz.Height;
                lbl.SetValue(System.Windows.Controls.Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
                // Only a parent of exactly type PhotoPage is told to redo layout; subclasses don't
                // match this type check.
                if (typeof(PhotoPage) == lbl.Parent.GetType())
                {
                    PhotoPage iip = lbl.Parent as PhotoPage;
                    lbl.InvalidateArrange();
                    iip.InvalidateArrange();
                    lbl.InvalidateMeasure();
                    iip.InvalidateMeasure();
                }
                
            }
        }

        private void Fontsize_ValueChanged(object sender, EventArgs e)
        {
            if (_el != null)
            {
                ValueChanged();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_el != null)
            {
                ValueChanged();
            }
        }

        private void button_Click_1(object sender, RoutedEventArgs e)
        {
            ColorDialog cd = new ColorDialog();
            if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Alpha is forced to 255, so the picked colour is always opaque.
                System.Windows.Media.Color mediaColor = System.Windows.Media.Color.FromArgb(255, cd.Color.R, cd.Color.G, cd.Color.B);
                selectedColor.Background = new SolidColorBrush(mediaColor);
                ValueChanged();
            }
        }

        private void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            ValueChanged();
        }

        private void checkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ValueChanged();
        }

        private void tipoCarattere_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the chosen font visible in the list. Setting Handled stops the selection event
            // from bubbling to ancestor controls.
            ValueChanged();
            tipoCarattere.ScrollIntoView(tipoCarattere.SelectedItem);
            e.Handled = true;
        }

        private void Allinea(TextAlignment a)
        {
            // The alignment is stored only in the field, so it reaches the block through the
            // ValueChanged call that follows.
            _allineamento = a;
            ValueChanged();
        }

        private void alignLeft_Click(object sender, RoutedEventArgs e)
        {
            Allinea(TextAlignment.Left);
        }

        private void alignCenter_Click(object sender, RoutedEventArgs e)
        {
            Allinea(TextAlignment.Center);
        }

        private void alignRight_Click(object sender, RoutedEventArgs e)
        {
            Allinea(TextAlignment.Right);
        }
    }
}
