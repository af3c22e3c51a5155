/*
 * Holds the settings of one photo layout choice: icon size, source file, category, a preview
 * image, the linked PhotoPage and vertical and horizontal photo counts. Most setters store the
 * value and then raise PropertyChanged through Change, so WPF bindings redraw. Vphotos and Hphotos
 * raise no event, so a binding shows the value it read when it was evaluated.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace MelraRen.BookEditor.Controls.CS
{
    public class Photolayout:INotifyPropertyChanged
    {
        /// <summary>
        /// Icon size defaults to 160 by 140 until a caller sets it.
        /// </summary>
        private int _IconWidth = 160;
        private int _IconHeight = 140;
        private string _sourcefile = "";
        private string _category = "";
        /// <summary>
        /// Preview and Source start null, so bindings to them get null until assigned.
        /// </summary>
        private BitmapSource _preview = null;
        private int _vphotos = 0;
        private int _hphotos = 0;
        private PhotoPage source = null;
        public int IconWidth { get { return _IconWidth; } 
            set { _IconWidth = value;
            Change("IconWidth");
            } }
        public int IconHeight
        {
            get { return _IconHeight; }
            set
            {
                _IconHeight = value;
                Change("IconHeight");
            }
        }
        public string Sourcefile
        {
            get { return _sourcefile; }
            set
            {
                _sourcefile = value;
                Change("Sourcefile");
            }
        }
        public string Category
        {
            get { return _category; }
            set
            {
                _category = value;
                Change("Category");
            }
        }
        public BitmapSource Preview
        {
            get { return _preview; }
            set
            {
                _preview = value;
                Change("Preview");
            }
        }
        public PhotoPage Source
        {
            get { return source; }
            set
            {
                source = value;
                Change("Source");
            }
        }
        /// <summary>
        /// Setting this raises no PropertyChanged event.
        /// </summary>
        public int Vphotos
        {
            get { return _vphotos; }
            set
            {
                _vphotos = value;
            }
        }
        public int Hphotos
        {
            get { return _hphotos; }
            set
            {
                _hphotos = value;
            }
        }
        /// <summary>
        /// The name passed must match the property name exactly, or bound views ignore it; with no
        /// subscribers nothing is raised.
        /// </summary>
        private void Change(string prop)
        {
        if(PropertyChanged!=null) PropertyChanged(this,new PropertyChangedEventArgs(prop));
        }
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
