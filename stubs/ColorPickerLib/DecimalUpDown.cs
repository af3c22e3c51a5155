// Stand-in for ColorPickerLib's DecimalUpDown (the library is not served): a text box that takes
// only a decimal number; the Up and Down keys add or take away 1.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ColorPickerLib
{
    /// <summary>
    /// Unlike the library's, there is no Value, Increment, Minimum or Maximum: the number is only
    /// Text.
    /// </summary>
    public class DecimalUpDown : TextBox
    {
        static readonly Regex Number = new Regex(@"^-?[0-9]*([.,][0-9]*)?$");

        public DecimalUpDown()
        {
            DataObject.AddPastingHandler(this, (s, e) =>
            {
                if (!e.DataObject.GetDataPresent(typeof(string)) || !Number.IsMatch(Proposed((string)e.DataObject.GetData(typeof(string)))))
                    e.CancelCommand();
            });
        }

        string Proposed(string input)
        {
            return Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, input);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !Number.IsMatch(Proposed(e.Text));
            base.OnPreviewTextInput(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                decimal value;
                decimal.TryParse(Text.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
                value += e.Key == Key.Up ? 1 : -1;
                Text = value.ToString(CultureInfo.CurrentCulture);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
