/*
 * Two serializable data classes describe a print queue and the jobs in it. CodaStampa holds the
 * queue's printer, driver, quality, paper and colour settings plus two observable collections of
 * Lavoro jobs, one pending and one processed. Lavoro holds a job's placement, size, margins,
 * crop-mark flags, source file, costs and status strings. Both implement INotifyPropertyChanged,
 * but only StatoLavoro, StampanteAssociata, Driver, ErrorDetail, ShortStatusColor and ShortStatus
 * raise PropertyChanged. Any other property changes without notice, so a binding sees the new
 * value only when it reads the property again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GarvaNex
{
    [Serializable]
    public class CodaStampa : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Stays 0 unless the int constructor or a setter assigns it.
        /// </summary>
        public int IdCoda { get; set; } = 0;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;



        /// <summary>
        /// Adding or removing items raises CollectionChanged through ObservableCollection, but the
        /// auto-property setter raises nothing, so assigning a whole new collection is not
        /// announced to bindings.
        /// </summary>
        public ObservableCollection<Lavoro> Lavori { get; set; } = new ObservableCollection<Lavoro>();
        public ObservableCollection<Lavoro> Processati { get; set; } = new ObservableCollection<Lavoro>();
        public List<string> RippedOutput { get; set; } = new List<string>();
        public StatoCoda Stato { get; set; } = StatoCoda.Libera;
        

        string _statoLavoro;

        public string StatoLavoro
        {
            get { return _statoLavoro; }
            // The null check is needed because the event is null while no handler is attached. The
            // name passed must match the property name exactly, or bound views will not refresh.
            set { _statoLavoro = value; if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("StatoLavoro")); } }
        }

        string _stampanteassociata;
        public string StampanteAssociata
        {
            get { return _stampanteassociata; }
            set { _stampanteassociata = value; if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("StampanteAssociata")); } }
        }
        public string StatoErrore { get; set; } = "";

        string _driver = "";
        public string Driver
        {
            get { return _driver; }
            set { _driver = value; if(PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Driver")); } }
        }

        /// <summary>
        /// Quality is kept as free text, defaulting to "Normale".
        /// </summary>
        public string OpzioneQualita { get; set; } = "Normale";
        public bool TagliaDopoOgniRiga { get; set; } = false;
        public bool StampaSpeculare { get; set; } = false;


        /// <summary>
        /// DPI here is a string defaulting to empty, unlike the integer dpi on each Lavoro.
        /// </summary>
        public string DPI { get; set; } = "";

        public SheetFormat paper { get; set; }
        public string Carta { get; set; } = "";
        public string ProfiloColore { get; set; } = "";

        /// <summary>
        /// XmlIgnore keeps PrinterSettings out of XML serialization, so after an XML round trip
        /// this property comes back null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Drawing.Printing.PrinterSettings printsettings { get; set; }

        /// <summary>
        /// XmlSerializer creates instances through this parameterless constructor, so deserialized
        /// queues start from the property defaults above.
        /// </summary>
        public CodaStampa()
        { }

        public CodaStampa(int idcoda)
        {

            this.IdCoda = idcoda;
        }
    }

    [Serializable]
    public class Lavoro : System.ComponentModel.INotifyPropertyChanged
    {
        public double X { get; set; } = 0;
        public double Y { get; set; } = 0;
        public double Width { get; set; } = 0;
        public double Height { get; set; } = 0;
        public double RightMargin { get; set; } = 0;
        public double BottomMargin { get; set; } = 0;
        public bool crocinoSu { get; set; } = false;
        public bool crocinoGiu { get; set; } = false;
        public bool crocinoSinistra { get; set; } = false;
        public bool crocinoDestra { get; set; } = false;
        public bool InPrintQueue { get; set; } = false;
        /// <summary>
        /// Each job defaults to 150 dpi independently of its queue's DPI text.
        /// </summary>
        public int dpi { get; set; } = 150;
        public string sourceFile { get; set; } = "";
        public string colorProfile { get; set; } = "";
        public bool applicaProfilo { get; set; } = true;
        public bool fineCarta { get; set; } = false;
        public int PageNumber { get; set; } = 0;
        public double PageHeightSize { get; set; } = 0;



        

        public double costoInchiostro { get; set; }
        public double costoCarta { get; set; }
        public double costoTempo { get; set; }
        public double costoTotale { get; set; }

        // Status personalizzato breve per la colonna stampa
        private string _shortStatusColor = "Green";
        /// <summary>
        /// A new job shows "[IN CODA]" in "Green" until ShortStatus or ShortStatusColor is set; the
        /// colour is a plain name string.
        /// </summary>
        private string _shortStatus = "[IN CODA]";
        private string _errorDetail = "";

        public string ErrorDetail
        {
            get { return _errorDetail; }
            set { _errorDetail = value; if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ErrorDetail")); } }
        }

        public string ShortStatusColor
        {
            get
            {
                return _shortStatusColor;
            }

            set
            {
                _shortStatusColor = value;
                if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ShortStatusColor")); }
            }
        }

        public string ShortStatus
        {
            get
            {
                return _shortStatus;
            }

            set
            {
                _shortStatus = value;
                if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ShortStatus")); }
            }
        }

        public string jobName { get; set; }

        // ANGOLI
        public double rotationAngle { get; set; }

        // FILE ASSOCIATO ALLA MONTATURA
        public string montageFile { get; set; }
        /// <summary>
        /// Starts false for every new job.
        /// </summary>
        public bool ProcessedSuccess { get; set; } = false;

        public Lavoro()
        {
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread calls a notifying setter.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    }
}
