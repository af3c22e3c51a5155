/*
 * Builds a photo-editing panel bound to one photo Grid on a page, so numeric controls edit that
 * photo's colour effect, opacity and frame in place. The constructor finds the Grid's Border and
 * main Image, gives the Image a MixedEffects effect, and loads the current values into the
 * controls while isChanging is set. After that, every control change goes through ValueChange,
 * which turns the control values back into effect levels, opacity and border settings. The reset
 * buttons and the colour picker feed the same path.
 */
using MelraRen.BookEditor.Controls.CS;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per PhotoPanel.xaml
    /// </summary>
    public partial class PhotoPanel : UserControl
    {
        MelraRen.BookEditor.Controls.CS.PhotoPage _pp = null;
        FrameworkElement _linkedImage = null;
        Border _linkedBorder = null;
        MixedEffects _me = null;
        Grid _linkedObject = null;

        /// <summary>
        /// Set while the constructor loads controls, so ValueChange does not write half-loaded
        /// values back to the effect or the border.
        /// </summary>
        bool isChanging = false;
        public PhotoPanel(MelraRen.BookEditor.Controls.CS.PhotoPage pp, FrameworkElement photo)
        {
            InitializeComponent();
            _pp = pp;
            // Throws if photo is not a Grid. When several children match, the last matching Border
            // or Image wins. Images whose name starts with "masklayer" are skipped.
            foreach (FrameworkElement fe in (photo as Grid).Children)
            {
                if (fe is Border)
                    _linkedBorder = (Border)fe;
                else if(fe is Image && !fe.Name.StartsWith("masklayer"))
                    _linkedImage = (Image)fe;
            }
            _linkedObject = photo as Grid;
            // Set before the handlers are attached, so it does not fire ValueChange. For example,
            // opacity 0.75 gives a transparency of 25.
            this.trasparenza.Value = (int)(100 - _linkedObject.Opacity * 100);
            this.contrasto.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.saturazione.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.luminosita.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.rosso.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.verde.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.blu.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.spessore.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.rotondita.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.distanza.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);
            this.trasparenza.ValueChanged += new NumericUpDown.ValueChangedH(ValueChange);

            bool makenew = false;
            // Any other effect already on the image is replaced, so the cast below always gets a
            // MixedEffects.
            if (_linkedImage.Effect != null)
            {
                if (_linkedImage.Effect.GetType() != typeof(MixedEffects))
                    makenew = true;
            }
            else
                makenew = true;
            if (makenew)
                _linkedImage.Effect = new MixedEffects();
            _me = (MixedEffects)_linkedImage.Effect;
            isChanging = true;
            // Levels are stored as 1 plus a fraction. A contrast level of 1.2 shows as 20, and a
            // red ratio of 1.5 shows as round(127.5), which is 128.
            contrasto.Value = (int)Math.Round((_me.ContrastLevel - 1) * 100, 0);
            luminosita.Value = (int)Math.Round((_me.BrightnessLevel - 1) * 100, 0);
            saturazione.Value = (int)Math.Round((_me.SaturationLevel - 1) * 100, 0);
            rosso.Value = (int)Math.Round((_me.ColorTonerRedRatio - 1) * 255, 0);
            verde.Value = (int)Math.Round((_me.ColorTonerGreenRatio - 1) * 255, 0);
            blu.Value = (int)Math.Round((_me.ColorTonerBlueRatio - 1) * 255, 0);
            if(_linkedBorder != null)
            {
                // A null or non-solid brush becomes solid white, so the cast to SolidColorBrush
                // cannot fail.
                if (_linkedBorder.BorderBrush == null)
                    _linkedBorder.BorderBrush = new SolidColorBrush(Colors.White);
                if (!(_linkedBorder.BorderBrush is SolidColorBrush))
                    _linkedBorder.BorderBrush = new SolidColorBrush(Colors.White);
                selectedColor.Background = (SolidColorBrush)_linkedBorder.BorderBrush;
                // Only the left margin, left thickness and top-left radius are read. ValueChange
                // writes them back as uniform values on all sides.
                distanza.Value = (int)_linkedBorder.Margin.Left;
                spessore.Value = (int)_linkedBorder.BorderThickness.Left;
                rotondita.Value = (int)_linkedBorder.CornerRadius.TopLeft;
            }
            isChanging = false;
        }

        /// <summary>
        /// Reverses the constructor's mapping. For example, contrasto 20 gives level 1.2, and
        /// trasparenza 25 gives opacity 0.75. Opacity is not guarded by isChanging, unlike the
        /// effect and the border.
        /// </summary>
        void ValueChange(object sender, EventArgs e)
        {
            if (_me != null && !isChanging)
            {
                _me.ContrastLevel = (double)((contrasto.Value / 100f) + 1);
                _me.SaturationLevel = (double)((saturazione.Value / 100f) + 1);
                _me.BrightnessLevel = (double)((luminosita.Value / 100f) + 1);
                _me.ColorTonerRedRatio = (double)((rosso.Value / 255f) + 1);
                _me.ColorTonerGreenRatio = (double)((verde.Value / 255f) + 1);
                _me.ColorTonerBlueRatio = (double)((blu.Value / 255f) + 1);
            }
            if(_linkedObject != null)
                _linkedObject.Opacity = (double)((100 - trasparenza.Value) / 100f);
            if(_linkedBorder != null && !isChanging)
            {
                _linkedBorder.BorderBrush = selectedColor.Background;
                _linkedBorder.Margin = new Thickness(distanza.Value);
                _linkedBorder.CornerRadius = new CornerRadius(rotondita.Value);
                _linkedBorder.BorderThickness = new Thickness(spessore.Value);
            }
        }

        /// <summary>
        /// Zero in each control maps back to a neutral level of 1.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            contrasto.Value = 0;
            saturazione.Value = 0;
            luminosita.Value = 0;
            rosso.Value = 0;
            verde.Value = 0;
            blu.Value = 0;
        }

        private void ResetBordo_Click(object sender, RoutedEventArgs e)
        {
            spessore.Value = 0;
            distanza.Value = 0;
            rotondita.Value = 0;
        }

        private void button_Click_1(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog cd = new System.Windows.Forms.ColorDialog();
            if(cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Alpha is forced to 255, so the chosen border colour is always opaque.
                System.Windows.Media.Color cr = System.Windows.Media.Color.FromArgb(255,cd.Color.R,cd.Color.G,cd.Color.B);
                selectedColor.Background = new SolidColorBrush(cr);
                // Changing the background raises no ValueChanged event, so the new colour is
                // pushed to the border by calling ValueChange directly.
                ValueChange(sender, new EventArgs());
            }
        }
    }
}
