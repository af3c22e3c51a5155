/*
 * Describes a sheet with a size, margins, a resolution and roll-paper settings, and keeps every
 * length in inches internally. The constructor and SetMargins convert from a unit passed in as an
 * argument. The length properties instead convert to and from FormatManager.DefaultMeasureUnit as
 * it stands at each read or write. Pixel sizes are derived from the stored inches and dpi.
 */
using System;
using System.ComponentModel;

namespace GarvaNex
{
    [Serializable]
    public class SheetFormat : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These backing lengths are always in inches. Only the conversions in the constructor,
        /// SetMargins and the property setters write them.
        /// </summary>
        protected double width = 0, height = 0, leftmargin = 0, rightmargin = 0, topmargin = 0, bottommargin = 0;

        protected bool rollPaper = false;
        protected double heightLimit = 0;

        public SheetFormat()
        { 
        
        }

        public SheetFormat(string name, int dpi, double w, double h, MeasureUnit currentMeasure = MeasureUnit.Centimeters) 
        {
            FormatName = name;
            // Any unit other than Inches or Millimeters is treated as centimetres. For example, w
            // = 21 cm gives 21 / 2.54 ≈ 8.27 inches.
            double factor = 1 / 2.54; //cm par défaut
            if (currentMeasure == MeasureUnit.Inches) factor = 1;
            if (currentMeasure == MeasureUnit.Millimeters) factor = 1 / 25.4;

            width = w * factor;
            height = h * factor;
            this.dpi = dpi;
        }

        public void SetMargins(double left, double top, double right, double bottom, MeasureUnit currentMeasure = MeasureUnit.Centimeters) 
        {
            // This uses the same conversion as the constructor and does not depend on the default
            // unit.
            double factor = 1 / 2.54; //cm par défaut
            if (currentMeasure == MeasureUnit.Inches) factor = 1;
            if (currentMeasure == MeasureUnit.Millimeters) factor = 1 / 25.4;

            leftmargin = left * factor;
            rightmargin = right * factor;
            topmargin = top * factor;
            bottommargin = bottom * factor;
        }
		
	    public string FormatName 
	    {
		    get;
		    set;
	    }

        public double Width
        {
            get
            {
                // Dividing by the factor turns stored inches into the default unit: with
                // centimetres, 8.27 * 2.54 ≈ 21. Changing the default unit changes what is read,
                // not what is stored.
                return width * (1 / TransformFactor);
            }
            set
            {
                width = value * TransformFactor;
            }
        }

        public double Height
        {
            get
            {
                return height * (1 / TransformFactor);
            }
            set
            {
                height = value * TransformFactor;
            }
        }

        public double leftMargin
        {
            get
            {
                return leftmargin * (1 / TransformFactor);
            }
            set
            {
                leftmargin = value * TransformFactor;
            }
        }

        public double rightMargin
        {
            get
            {
                return rightmargin * (1 / TransformFactor);
            }
            set
            {
                rightmargin = value * TransformFactor;
            }
        }

        public double topMargin
        {
            get
            {
                return topmargin * (1 / TransformFactor);
            }
            set
            {
                topmargin = value * TransformFactor;
            }
        }

        public double bottomMargin
        {
            get
            {
                return bottommargin * (1 / TransformFactor);
            }
            set
            {
                bottommargin = value * TransformFactor;
            }
        }

        public bool RollPaper
        {
            get
            {
                return rollPaper;
            }
            set
            {
                rollPaper = value;
            }
        }
        /// <summary>
        /// Limite la longueur de la page à ce nombre. Utile pour les rouleaux en bobine
        /// </summary>
        public double HeightLimit
        {
            get
            {
                return heightLimit;
            }
            set
            {
                // The value is stored and returned as given, with no unit conversion, unlike
                // Height.
                heightLimit = value;
            }
        }

	    public int dpi
	    {
		    get;
		    set;
	    }

        public int PixelWidth
        {
            get
            {
                // Width * TransformFactor gives back inches, so the result is inches times dpi,
                // truncated. For example, 8.27 in at 300 dpi is 2480.3, which becomes 2480.
                return (int)(Width * TransformFactor * dpi);
            }

        }

        public int PixelHeight
        {
            get
            {
                return (int)(Height * TransformFactor * dpi);
            }
        }

        private double TransformFactor
        {
            get
            {
                // This is the factor from the default unit to inches. An unrecognised unit is
                // treated as inches.
                switch (FormatManager.DefaultMeasureUnit)
                {
                    case MeasureUnit.Inches:
                        return 1.0D;
                    case MeasureUnit.Centimeters:
                        return 1 / 2.54D;
                    case MeasureUnit.Millimeters:
                        return 1 / 25.4D;
                    default:
                        return 1.0D;
                }
            }
        }
    }
}
