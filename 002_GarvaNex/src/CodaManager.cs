/*
 * Holds four print queues, numbered 1 to 4, as static fields and saves or loads each as XML
 * through one shared serializer, in a RIP folder under the program directory as q1.xml to q4.xml.
 * ArchiveManager keeps the archive folder path in one static property, empty until it is set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GarvaNex
{
    public static class CodaManager
    {
        public static CodaStampa coda1 = new CodaStampa(1);
        public static CodaStampa coda2 = new CodaStampa(2);
        public static CodaStampa coda3 = new CodaStampa(3);
        public static CodaStampa coda4 = new CodaStampa(4);

        private static XmlSerializer ser = new XmlSerializer(typeof(CodaStampa));

        /// <summary>
        /// Builds a new list from the fields on each call, so a list taken before CaricaCode still
        /// holds the instances it replaced.
        /// </summary>
        public static List<CodaStampa> ListaCode()
        {
            return new List<CodaStampa>(new CodaStampa[] { coda1, coda2, coda3, coda4 });
        }
        public static List<string> GetOpzioniQualita()
        {
            return new List<string>(new string[] { "Normale", "Veloce (bassa qualità)", "Alta qualità (lenta)" });
        }

        public static string ripDir
        {
            get
            {
                // Creates the folder on each read if it is missing, so callers can write into it
                // at once.
                if (!System.IO.Directory.Exists(App.programDir + "RIP\\")) System.IO.Directory.CreateDirectory(App.programDir + "RIP\\");
                return App.programDir + "RIP\\";
            }
        }

        public static void CaricaCode()
        {
            loadCoda(ref coda1, "q1.xml", ser);
            loadCoda(ref coda2, "q2.xml", ser);
            loadCoda(ref coda3, "q3.xml", ser);
            loadCoda(ref coda4, "q4.xml", ser);
        }

        public static void SalvaCode()
        {
            saveCoda(ref coda1, "q1.xml", ser);
            saveCoda(ref coda2, "q2.xml", ser);
            saveCoda(ref coda3, "q3.xml", ser);
            saveCoda(ref coda4, "q4.xml", ser);
        }
        private static void saveCoda(ref CodaStampa obj, string fileName, XmlSerializer ser)
        {
            // FileMode.Create truncates any previous file, so each save writes the whole queue
            // afresh.
            using (System.IO.FileStream f = new System.IO.FileStream(ripDir + "\\" + fileName, System.IO.FileMode.Create))
                ser.Serialize(f, obj);
        }
        /// <summary>
        /// A missing file leaves the existing queue in place; otherwise the field passed by ref is
        /// replaced with a new deserialized instance.
        /// </summary>
        private static void loadCoda(ref CodaStampa obj, string fileName, XmlSerializer ser)
        {
            if (System.IO.File.Exists(ripDir + "\\" + fileName))
            {
                using (System.IO.FileStream f = new System.IO.FileStream(ripDir + "\\" + fileName, System.IO.FileMode.Open))
                    obj = (CodaStampa)ser.Deserialize(f);
            }
        }
    }

    [Serializable]
    public static class ArchiveManager
    {
        public static string archiveDir { get; set; } = "";
    }
}
