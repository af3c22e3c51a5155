/*
 * Two settings classes with default values: a receipt print template and a price-list entry tied
 * to a layout file. Both copy themselves with MemberwiseClone. That shallow copy gives independent
 * objects here because every property is a number, bool or string.
 */
using Mapper;
using System;

namespace GarvaNex
{
    public class ModelloRicevuta : ICloneable<ModelloRicevuta>
    {
        public ModelloRicevuta Clone()
        {
            return MemberwiseClone() as ModelloRicevuta;
        }

        public bool abilitato { get; set; } = false;
        public string stampante { get; set; } = "";

        public double height { get; set; } = 10;
        public double width { get; set; } = 6;

        /// <summary>
        /// Initializers run for each new instance, so default texts come from whatever translator
        /// TranslationService.CurrentTranslator holds when the object is constructed.
        /// </summary>
        public string intestazione1 { get; set; } = TranslationService.CurrentTranslator.GetString("Intestazione 1");
        public string intestazione2 { get; set; } = TranslationService.CurrentTranslator.GetString("Intestazione 2");
        public string intestazione3 { get; set; } = TranslationService.CurrentTranslator.GetString("Intestazione 3");
        public string logoimagepath { get; set; } = "";

        public int intestazionefontsize { get; set; } = 10;
        public int testofontsize { get; set; } = 12;

        public bool stampadataora { get; set; } = true;

        public string separatore { get; set; } = "---------------------------";

        public string priceprefix { get; set; } = TranslationService.CurrentTranslator.GetString("Da Pagare ");

        public bool doppiaCopia { get; set; } = false;

        public string footertext { get; set; } = TranslationService.CurrentTranslator.GetString("SCONTRINO NON FISCALE");
    }

    /// <summary>
    /// classe con le impostazioni di base dei template
    /// </summary>

    public class ListinoProdotto : ICloneable
    {
        public string layoutPath { get; set; } = "";

        public double basePrice { get; set; } = 0;

        public string description { get; set; } = "";

        public string category { get; set; } = "";

        /// <summary>
        /// Leaves every default in place: empty strings and a price of 0.
        /// </summary>
        public ListinoProdotto() { }

        public ListinoProdotto(string layout, double price, string category)
        {
            layoutPath = layout;
            basePrice = price;
            // The description defaults to the layout's file name without extension, e.g.
            // C:\layouts\Poster A3.xml gives "Poster A3".
            description = System.IO.Path.GetFileNameWithoutExtension(layoutPath);
            this.category = category;
        }

        /// <summary>
        /// Returns object, as the non-generic ICloneable requires, so callers must cast back to
        /// ListinoProdotto.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
