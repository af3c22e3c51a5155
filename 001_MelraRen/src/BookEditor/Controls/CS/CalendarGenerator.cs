/*
 * Renders the days of one month as a bitmap, one row per day, each row holding the day number
 * followed by its abbreviated day name in the font and color of a CalendarTextStyle.
 * GenerateVertical draws every row into a DrawingVisual while growing a running size. It then
 * renders the visual into a frozen RenderTargetBitmap scaled to the requested dpi.
 * CalendarTextStyle is a plain settings holder with defaults for size, weight, style and stretch.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace MelraRen.BookEditor.Controls.CS
{
    public class CalendarGenerator
    {
        //generate the days of the month as a vertical list and get it as BitmapSource
        public BitmapSource GenerateVertical(Orientation ori, DateTime startDate, CalendarTextStyle stile, int dpi)
        {
            BitmapSource result = null;
            DrawingVisual drawingVisual = new DrawingVisual();
            // Height is the y position of the next row and Width is the widest row so far. Both
            // start at zero and end up as the final bitmap size.
            Size dimensioni = new Size(0, 0);

            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                int dim = DateTime.DaysInMonth(startDate.Year, startDate.Month);

                for (int i = 0; i < dim; i++)
                {
                    // Day numbers run from 1 to DaysInMonth, so every date built here is valid.
                    DateTime curDate = new DateTime(startDate.Year, startDate.Month, i + 1, CultureInfo.CurrentCulture.Calendar);
                    // Day names are formatted with Italian culture settings, while the formatted
                    // text itself uses the current culture.
                    DateTimeFormatInfo dfi = new System.Globalization.CultureInfo("it-IT").DateTimeFormat;

                    SolidColorBrush brush;
                    if (curDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        brush = Brushes.Red;
                    }
                    else
                    {
                        brush = new SolidColorBrush(stile.Daycolor);
                    }

                    // create the formatted text of the day
                    FormattedText formattedTextDay = new FormattedText((i + 1).ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(stile.FontFamily, stile.Fontstyle, stile.Fontweight, stile.Fontstretch), stile.FontSize, brush);

                    // draw the day
                    dc.DrawText(formattedTextDay, new Point(0, dimensioni.Height));

                    // create the formatted text of the day name
                    FormattedText formattedTextDayName = new FormattedText(curDate.ToString("ddd", dfi), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(stile.FontFamily, stile.Fontstyle, stile.Fontweight, stile.Fontstretch), stile.FontSize, brush);

                    // The name starts 10 units to the right of the truncated day-number width: a
                    // number 14.6 wide puts it at 24.
                    dc.DrawText(formattedTextDayName, new Point((int)formattedTextDay.Width + 10, dimensioni.Height));

                    // maintain right size
                    if (dimensioni.Width < (formattedTextDay.Width + 10) + formattedTextDayName.Width)
                    {
                        dimensioni.Width = (formattedTextDay.Width + 10) + formattedTextDayName.Width;
                    }

                    //position for vertical text
                    dimensioni.Height += formattedTextDay.Height + 5;
                }

                dc.Close();

            }

            // The size is in device-independent units (1/96 inch), so the pixels scale with dpi
            RenderTargetBitmap r = new RenderTargetBitmap((int)(dimensioni.Width * dpi / 96), (int)(dimensioni.Height * dpi / 96), dpi, dpi, PixelFormats.Default);
            r.Render(drawingVisual);

            // Freezing makes the bitmap immutable, so it can be shared, including across threads.
            if (r.CanFreeze) r.Freeze();

            result = r;

            return result;
        }

    }

    /// <summary>
    /// Style settings read by GenerateVertical. FontFamily has no default and goes straight into
    /// each Typeface.
    /// </summary>
    public class CalendarTextStyle
    {
        private FontFamily _fontFamily;
        public FontFamily FontFamily
        {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }

        private double _fontSize = 10;
        public double FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }

        private Color _daycolor;
        public Color Daycolor
        {
            get { return _daycolor; }
            set { _daycolor = value; }
        }

        private Color _backcolor;
        public Color Backcolor
        {
            get { return _backcolor; }
            set { _backcolor = value; }
        }

        private FontWeight _fontweight = FontWeights.Normal;
        public FontWeight Fontweight
        {
            get { return _fontweight; }
            set { _fontweight = value; }
        }

        private FontStyle _fontstyle = FontStyles.Normal;
        public FontStyle Fontstyle
        {
            get { return _fontstyle; }
            set { _fontstyle = value; }
        }

        private FontStretch _fontstretch = FontStretches.Normal;
        public FontStretch Fontstretch
        {
            get { return _fontstretch; }
            set { _fontstretch = value; }
        }
    }
}
