
/*
 * Keeps a price list of layout products and prints a one-page receipt for a chosen product. init
 * builds the list from the products ProductManager reports. It takes prices from
 * listino<index>.xml in the PriceList folder and loads the default receipt model. setListino
 * merges edits into the list and writes the file back, while GetProduct hands out clones of its
 * entries. Only index 1 is backed by the shared static list, so getListino and GetProduct see data
 * only after init(1) has run. StampaRicevuta sends PreparaRicevuta's drawing of a ModelloRicevuta
 * layout to a named printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.Xml.Serialization;
using BelroTor;
using GarvaNex.ImagingWrapper;
using Point = System.Drawing.Point;
using Brushes = System.Drawing.Brushes;
using Path = System.IO.Path;

namespace GarvaNex
{
    public class RicevutaManager
    {
        /// <summary>
        /// Creates the PriceList folder under App.programDir on each read if it is missing; the
        /// returned path has no trailing separator, so callers add "\\" themselves.
        /// </summary>
        private static string ricevutePath
        {
            get
            {
                
                if (!Directory.Exists(App.programDir + "PriceList"))
                    Directory.CreateDirectory(App.programDir + "PriceList");

               

                return App.programDir + "PriceList";
            }
        }

        /// <summary>
        /// Shared price list for index 1: init clears and refills it, setListino edits it in place,
        /// and getListino hands out this same instance, so a caller's changes reach it directly.
        /// </summary>
        private static List<ListinoProdotto> listino1 = new List<ListinoProdotto>();
        private static List<ListinoProdotto> listino2 = new List<ListinoProdotto>();
        private static List<ListinoProdotto> listino3 = new List<ListinoProdotto>();
        
        /// <summary>
        /// The list serializer reads and writes listino&lt;index&gt;.xml; the model serializer
        /// reads and writes model_&lt;name&gt;.xml.
        /// </summary>
        private static XmlSerializer xmlser = new XmlSerializer(typeof(List<ListinoProdotto>));
        private static XmlSerializer xmlserModello = new XmlSerializer(typeof(ModelloRicevuta));


        /// <summary>
        /// Rebuilds the list with one entry per product in every ProductManager category, each
        /// keyed by the product file name without extension.
        /// </summary>
        public static void init(int index=1)
        {
            List<ListinoProdotto> listinoSelezionato= new List<ListinoProdotto>();
            // Only index 1 selects the stored list; any other index fills a local list that is
            // dropped when init returns.
            if (index == 1)
                listinoSelezionato = listino1;
            listinoSelezionato.Clear();
            List<ListinoProdotto> prodottiCaricati = new List<ListinoProdotto>();
            // A missing file, or one that fails to deserialize, leaves prodottiCaricati empty, so
            // every product then gets price 0.
            try
            {
                if (File.Exists(ricevutePath + "\\listino" + index.ToString()+".xml"))
                {
                    FileStream fs = new FileStream(ricevutePath + "\\listino" + index.ToString() + ".xml", FileMode.Open, FileAccess.Read);
                    prodottiCaricati = xmlser.Deserialize(fs) as List<ListinoProdotto>;
                    fs.Close();
                }
            }
            catch { }
            List<string> categories = ProductManager.GetCategories();
            foreach(string category in categories)
            {
                int index_category = categories.IndexOf(category);
                
                foreach (LayoutProduct product in ProductManager.GetProducts(null, index_category))
                {
                    List<ListinoProdotto> productMatch = prodottiCaricati.Where(q => Path.GetFileNameWithoutExtension(product.maskFilePath) == q.layoutPath).ToList();
                    // Exactly one saved entry must match. For example, product file Mug.png with
                    // one saved entry whose layoutPath is "Mug" and basePrice is 5.5 gives 5.5,
                    // while no match or two matches give 0. Saved entries with no current product
                    // are not carried over.
                    if (productMatch.Count() == 1)
                    {
                        listinoSelezionato.Add(new ListinoProdotto(Path.GetFileNameWithoutExtension(product.maskFilePath), productMatch.First().basePrice, category));
                    }
                    else
                    {
                        listinoSelezionato.Add(new ListinoProdotto(Path.GetFileNameWithoutExtension(product.maskFilePath), 0d, category));
                    }

                }
            }

            // init also reloads the receipt model from model_default.xml, or gets a new
            // ModelloRicevuta if that fails.
            defaultModel = LoadModello("default");
           
        }

        /// <summary>
        /// Copies basePrice and description from each incoming entry onto every stored entry with
        /// the same layoutPath; incoming entries with no match are ignored, so this never adds or
        /// removes products.
        /// </summary>
        public static void setListino(List<ListinoProdotto> prodotti, int index = 1)
        {
            List<ListinoProdotto> listinoSelezionato = new List<ListinoProdotto>();
            if (index == 1)
            {
                listinoSelezionato = listino1;
            }
            foreach (ListinoProdotto s in prodotti)
            {
                List<ListinoProdotto> productMatch = listinoSelezionato.Where(q => s.layoutPath == q.layoutPath).ToList();
                if (productMatch.Count() > 0)
                {
                    foreach(var lp in productMatch)
                    {
                        lp.basePrice = s.basePrice;
                        lp.description = s.description;
                    }
                }
            }
                   

            // FileMode.Create overwrites listino<index>.xml with the whole selected list, not just
            // the passed entries, and write errors are swallowed. For any index other than 1, the
            // list written is the empty local one.
            try
            {
                FileStream fs = new FileStream(ricevutePath + "\\listino" + index.ToString() + ".xml", FileMode.Create, FileAccess.Write);
                xmlser.Serialize(fs, listinoSelezionato);
                fs.Close();
            }
            catch { }
        }


        /// <summary>
        /// Matches on the file name without extension, so "Layouts/Mug.png" and "Mug" both find
        /// layoutPath "Mug". Returns the Clone of the first match rather than the stored entry, or
        /// null when nothing matches.
        /// </summary>
        public static ListinoProdotto GetProduct(string layoutFileName, int index = 1)
        {
            List<ListinoProdotto> listinoSelezionato = new List<ListinoProdotto>();
            if (index == 1)
                listinoSelezionato = listino1;
            
            IEnumerable<ListinoProdotto> productMatch = listinoSelezionato.Where(l => Path.GetFileNameWithoutExtension(layoutFileName) == l.layoutPath).ToList();
            if (productMatch.Count() > 0)
                return (ListinoProdotto)productMatch.First().Clone();
            return null;
        }

        /// <summary>
        /// Returns the live listino1 instance for index 1 and a new empty list for any other index.
        /// </summary>
        public static List<ListinoProdotto> getListino(int index = 1 )
        {
            if (index == 1)
                return listino1;
            return new List<ListinoProdotto>();
        }

        /// <summary>
        /// Draws the receipt top to bottom, with point.Y as the running vertical position: optional
        /// logo, three header lines, quantity and description, separator, price, then footer.
        /// Everything is drawn at x=1 and wrapped to pageSize.Width.
        /// </summary>
        public static void PreparaRicevuta(Graphics graphics,ModelloRicevuta modello, ListinoProdotto prodotto, int qta)
        {
            Point point = new Point();
            // Converts the model size by dividing by 2.54 and multiplying by 100, truncating the
            // divided value first: width 8 gives 8/2.54 = 3.149, cut to 3, so 300.
            SizeF pageSize = new SizeF((int)(modello.width / 2.54)*100, (int)(modello.height / 2.54) * 100);
            
           

            if (File.Exists(modello.logoimagepath))
            {
                // A failure before point.Y is advanced leaves it at 0, so the header then starts
                // at the top.
                try
                {
                    // The logo box is one unit narrower and not truncated: width 8 gives
                    // 7/2.54*100, about 275.6.
                    SizeF container = new SizeF((float)((modello.width-1) / 2.54) * 100, (float)(modello.height / 2.54) * 100);
                   
                    Image img = Image.FromFile(modello.logoimagepath);
                    (img as System.Drawing.Bitmap).SetResolution(graphics.DpiX, graphics.DpiY);
                    // Both branches keep the image aspect ratio at the box width: a 400x200 logo
                    // 275.6 wide is drawn 137.8 high, and point.Y moves below it plus 3.
                    double heightResized = 0;
                    if ((double)img.Width / (double)img.Height > 1)
                    {
                        heightResized = container.Width * ((double)img.Height / (double)img.Width);
                    }
                    else
                    {
                        heightResized = container.Width * ((double)img.Height / (double)img.Width);
                    }
                    graphics.DrawImage(img, point.X, point.Y, container.Width, (int)heightResized);
                    point.Y = point.Y + (int)heightResized + 3;
                    img.Dispose();
                }
                catch { }
            }


            Font fontIntestazione = new Font("Arial", modello.intestazionefontsize);
            SizeF intestazione1 = graphics.MeasureString(modello.intestazione1, fontIntestazione, (int)pageSize.Width);
            SizeF intestazione2 = graphics.MeasureString(modello.intestazione2, fontIntestazione, (int)pageSize.Width);
            SizeF intestazione3 = graphics.MeasureString(modello.intestazione3, fontIntestazione, (int)pageSize.Width);
            // Header lines stack with a single 3-unit gap after the first line; the next block
            // starts 30 below the third line.
            graphics.DrawString(modello.intestazione1, fontIntestazione, Brushes.Black, new RectangleF(1, point.Y, intestazione1.Width, intestazione1.Height));
            graphics.DrawString(modello.intestazione2, fontIntestazione, Brushes.Black, new RectangleF(1, point.Y + intestazione1.Height + 3, intestazione2.Width, intestazione2.Height));
            graphics.DrawString(modello.intestazione3, fontIntestazione, Brushes.Black, new RectangleF(1,  point.Y + intestazione1.Height + intestazione2.Height + 3, intestazione3.Width, intestazione3.Height));

            point.Y = point.Y + (int)intestazione1.Height + (int)intestazione2.Height + (int)intestazione3.Height + 30;

            Font fontTesto= new Font("Arial", modello.testofontsize);
            SizeF descrizione = graphics.MeasureString(qta+"x  "+prodotto.description, fontTesto, (int)pageSize.Width);
            graphics.DrawString(qta+"x  "  +prodotto.description, fontTesto, Brushes.Black, new RectangleF(1,  point.Y,  descrizione.Width, descrizione.Height));
            point.Y += (int)descrizione.Height + 3;

            SizeF separatore = graphics.MeasureString(modello.separatore, fontTesto, (int)pageSize.Width);
            graphics.DrawString(modello.separatore, fontTesto, Brushes.Black, new RectangleF(1, point.Y , separatore.Width, separatore.Height));
            point.Y += (int)separatore.Height+3;
            // The "C" format takes the currency symbol and decimals from the current culture.
            SizeF priceSs = graphics.MeasureString(modello.priceprefix + " "+prodotto.basePrice.ToString("C"), fontTesto, (int)pageSize.Width);
            graphics.DrawString(modello.priceprefix + " " + prodotto.basePrice.ToString("C"), fontTesto, Brushes.Black, new RectangleF(1, point.Y, priceSs.Width, priceSs.Height));

            point.Y = point.Y + (int)priceSs.Height+25;
            SizeF footer = graphics.MeasureString(modello.footertext, fontTesto, (int)pageSize.Width);
            graphics.DrawString(modello.footertext, fontTesto, Brushes.Black, new RectangleF(1, point.Y, footer.Width, footer.Height));
            point.Y += (int)footer.Height + 3;


        }

        /// <summary>
        /// Prints one page on the named printer: Print raises PrintPage, whose handler draws the
        /// receipt and sets HasMorePages to false so printing stops after it.
        /// </summary>
        public static void StampaRicevuta(string stampante, ModelloRicevuta modello, ListinoProdotto prodotto, int qta )
        {
            PrintDocument pstampa = new PrintDocument();

            pstampa.PrinterSettings.PrintFileName = "ZALRORIO";
            pstampa.PrinterSettings.PrinterName = stampante;

            pstampa.PrintPage += new PrintPageEventHandler((s, pager) =>
            {
                PreparaRicevuta(pager.Graphics, modello, prodotto, qta);
                pager.HasMorePages = false;
            });
            pstampa.Print();
        }

        /// <summary>
        /// Starts as a new ModelloRicevuta and is replaced by init through LoadModello("default").
        /// </summary>
        public static ModelloRicevuta defaultModel = new ModelloRicevuta();

        /// <summary>
        /// Reads model_&lt;filename&gt;.xml from PriceList, so "default" gives model_default.xml; a
        /// missing or unreadable file yields a new ModelloRicevuta.
        /// </summary>
        public static ModelloRicevuta LoadModello(string filename)
        {
            
            ModelloRicevuta modelloLoaded = new ModelloRicevuta();
            try
            {
                if (File.Exists(ricevutePath + "\\model_"+filename+".xml"))
                {
                    FileStream fs = new FileStream(ricevutePath + "\\model_" + filename + ".xml", FileMode.Open, FileAccess.Read);
                    modelloLoaded = xmlserModello.Deserialize(fs) as ModelloRicevuta;
                    fs.Close();
                }
            }
            catch { }

            return modelloLoaded;
        }
        /// <summary>
        /// Overwrites model_&lt;filename&gt;.xml with the model; any I/O or serialization error is
        /// swallowed, so the caller gets no sign of failure.
        /// </summary>
        public static void SetModello(ModelloRicevuta model, string filename)
        {
            

            try
            {
                FileStream fs = new FileStream(ricevutePath + "\\model_" + filename + ".xml", FileMode.Create, FileAccess.Write);
                xmlserModello.Serialize(fs, model);
                fs.Close();
            }
            catch { }

        }
    }
}
