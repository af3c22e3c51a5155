/*
 * Provides sheet and canvas size lists for the composer and keeps them on disk under the program's
 * Composer folder. GetPapers merges three sources in order: a remote list, which when non-empty
 * overwrites the SheetFormats.xml cache; that cache, or a built-in list when the cache file is
 * absent; and the user .wsf files written by SavePaper. A .wsf file replaces a listed entry with
 * the same name, but the entry's size, dpi, HeightLimit and RollPaper values are kept. GetFormats
 * reads formats.xml and falls back to built-in centimetre sizes, and GetProvinoFormats builds two
 * fixed entries. Every path goes through formatDir, which creates the folder when it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Security.Cryptography;

namespace GarvaNex
{
    public static class FormatManager
    {

        /// <summary>
        /// Creates the Composer folder on each read if it is absent, so callers never see a missing
        /// directory. The returned path already ends in a backslash.
        /// </summary>
        public static string formatDir
        {
            get
            {
                if (!Directory.Exists(App.programDir + "Composer\\"))
                    Directory.CreateDirectory(App.programDir + "Composer\\");

                return App.programDir + "Composer\\";
            }
        }


        /// <summary>
        /// Убирает запрещенные символы из названия файла
        /// </summary>
        public static string SanitizePath_(string path, char replaceChar)
        {
            // Each character that Windows rejects in a file name is swapped for replaceChar, so
            // "A4/B" with ' ' becomes "A4 B". Distinct names that differ only in such characters
            // map to the same string, and so to the same file.
            foreach (char c in Path.GetInvalidFileNameChars())
                path = path.Replace(c, replaceChar);
            return path;
        }

        /// <summary>
        /// Writes one format as XML to the sanitized FormatName plus ".wsf" in formatDir.
        /// FileMode.Create overwrites an earlier file of the same name. GetPapers reads these files
        /// back but applies only those whose FormatName matches a listed sheet.
        /// </summary>
        public static void SavePaper(SheetFormat s)
        {
            System.Xml.Serialization.XmlSerializer sw = new XmlSerializer(typeof(SheetFormat));

            FileStream fs = new FileStream(formatDir + "\\" + SanitizePath_(s.FormatName, ' ') + ".wsf", FileMode.Create);
            sw.Serialize(fs, s);
            fs.Close();
            sw = null;
        }
        /// <summary>
        /// Read by GetFormats. When formats.xml is absent, only Centimeters produces the built-in
        /// defaults; any other unit gives an empty list.
        /// </summary>
        public static MeasureUnit DefaultMeasureUnit { get; set; } = MeasureUnit.Centimeters;

        public static IList<SheetFormat> GetProvinoFormats()
        {
            List<SheetFormat> list = new List<SheetFormat>();
            // Both proof sheets are rebuilt on every call and are never read from or saved to
            // disk. Margins are 0.1 cm on every side, and HeightLimit is set after construction.
            SheetFormat a4 = new SheetFormat("Provino A4 Orizzontale ", 200, 29d, 1000d, MeasureUnit.Centimeters);
            SheetFormat a3 = new SheetFormat("Provino A3 Orizzontale ", 200, 41d, 1450d, MeasureUnit.Centimeters);
            a4.SetMargins(0.1, 0.1, 0.1, 0.1, MeasureUnit.Centimeters);
            a3.SetMargins(0.1, 0.1, 0.1, 0.1, MeasureUnit.Centimeters);
            a4.HeightLimit = 20;
            a3.HeightLimit = 29;
            list.AddRange(new[] { a4, a3 });
            return list;
        }

        /// <summary>
        /// Возвращает форматы холстов с учётом сохранённых WSF-файлов
        /// </summary>
        public static IList<SheetFormat> GetPapers()
        {
            // Margin of 0.4 cm applied to all four sides of every built-in sheet below.
            double zero = 0.4;

            // A non-empty remote list replaces the local SheetFormats.xml wholesale through
            // FileMode.Create. An empty list leaves the existing file untouched, so the last
            // successful download keeps being used.
            List<SheetFormat> techprintsheets = UpdateManager.GetRemoteSheetFormats();
            XmlSerializer ser = new XmlSerializer(typeof(List<SheetFormat>));
            if (techprintsheets.Count > 0)
            {
                FileStream sww = new FileStream(formatDir + "\\SheetFormats.xml", FileMode.Create, FileAccess.Write, FileShare.None);

                ser.Serialize(sww, techprintsheets);
                sww.Close();
                sww.Dispose();
            }
            List<SheetFormat> sheets = new List<SheetFormat>();
            // The cache file wins over the built-ins. The built-in list is built only when no
            // cache file exists, and it is never written to disk here.
            if (File.Exists(formatDir + "\\SheetFormats.xml"))
            {
                StreamReader stream = new StreamReader(formatDir + "\\SheetFormats.xml");
                sheets = (List<SheetFormat>)ser.Deserialize(stream);
                stream.Close();
                stream.Dispose();

            }
            else
            {
                // Built-in names end in a space, and .wsf files are matched by exact FormatName,
                // so a saved file must carry the same trailing space to override an entry.
                SheetFormat a4v = new SheetFormat("A4 Verticale ", 200, 21.0, 5969.7, MeasureUnit.Centimeters);
                SheetFormat a4o = new SheetFormat("A4 Orizzontale ", 200, 29.7, 4221, MeasureUnit.Centimeters);
                SheetFormat techprint_43 = new SheetFormat("Texprint Roll paper 17\" (banda 43.0 cm) ", 200, 43.2, 60000, MeasureUnit.Centimeters);
                SheetFormat techprint_61 = new SheetFormat("Texprint Roll paper 24\" (banda 61.0 cm) ", 200, 61.0, 60000, MeasureUnit.Centimeters);
                SheetFormat techprint_111 = new SheetFormat("Texprint Roll paper 44\" (banda 111.0 cm) ", 200, 111.8, 60000, MeasureUnit.Centimeters);
                techprint_43.HeightLimit = 15000;
                techprint_61.HeightLimit = 15000;
                techprint_111.HeightLimit = 15000;


                SheetFormat a3v = new SheetFormat("A3 Verticale ", 200, 29.7, 8442, MeasureUnit.Centimeters);
                SheetFormat a3o = new SheetFormat("A3 Orizzontale ", 200, 42, 5969.7, MeasureUnit.Centimeters);


                SheetFormat a3pv = new SheetFormat("A3+ Verticale ", 200, 33.00, 9648, MeasureUnit.Centimeters);
                SheetFormat a3po = new SheetFormat("A3+ Orizzontale ", 200, 48, 6633, MeasureUnit.Centimeters);
                a3v.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                a3o.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                a3v.HeightLimit = 42;
                a3o.HeightLimit = 29.7;

                a3pv.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                a3po.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                a3pv.HeightLimit = 48;
                a3po.HeightLimit = 33;

                a4o.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                a4v.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                a4o.HeightLimit = 21;
                a4v.HeightLimit = 29.7;



                techprint_43.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                techprint_61.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);
                techprint_111.SetMargins(zero, zero, zero, zero, MeasureUnit.Centimeters);


                // This is the order callers receive when no cache file exists.
                sheets.AddRange(new[] { a4v, a4o, a3v, a3o, a3pv, a3po, techprint_43, techprint_61, techprint_111 });
            }


            ser = null;

            XmlSerializer sw = new XmlSerializer(typeof(SheetFormat));
            // Every .wsf file in formatDir is read. A file that fails to open or parse is skipped
            // by the empty catch, and the loop continues with the rest.
            foreach (string file in Directory.GetFiles(formatDir, "*.wsf"))
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(file, FileMode.Open);

                    SheetFormat loaded = (SheetFormat)sw.Deserialize(fs);
                    // Indices are collected first and applied after the loop, because assigning
                    // into sheets while enumerating it would throw InvalidOperationException.
                    Dictionary<int, SheetFormat> for_replacement = new Dictionary<int, SheetFormat>();
                    foreach (SheetFormat s in sheets)
                    {
                        // On a name match the saved object is kept, but its dpi, HeightLimit,
                        // Height, Width and RollPaper are reset from the listed entry, so a .wsf
                        // can change only the other fields. If two listed entries share a name,
                        // IndexOf returns the first index both times, Add throws on the duplicate
                        // key, and the catch drops that file.
                        if (s.FormatName == loaded.FormatName)
                        {
                            loaded.dpi = s.dpi;
                            loaded.HeightLimit = s.HeightLimit;
                            loaded.Height = s.Height;
                            loaded.Width = s.Width;
                            loaded.RollPaper = s.RollPaper;
                            for_replacement.Add(sheets.IndexOf(s), loaded);
                        }
                    }
                    foreach (KeyValuePair<int, SheetFormat> k in for_replacement)
                    {
                        sheets[k.Key] = k.Value;
                    }
                }
                catch
                {

                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }
            // Saved formats with no matching name are not added, so the count equals that of the
            // cache file or the built-in list.
            return sheets;
        }
        /// <summary>
        /// Reads the whole list from formats.xml when that file exists. Nothing here writes the
        /// file, so without it the built-in centimetre list is rebuilt on every call.
        /// </summary>
        public static List<SheetFormat> GetFormats()
        {
            List<SheetFormat> formats = new List<SheetFormat>();

            if (File.Exists(formatDir + "\\formats.xml"))
            {
                XmlSerializer sw = new XmlSerializer(typeof(List<SheetFormat>));

                FileStream fs = new FileStream(formatDir + "\\formats.xml", FileMode.Open);

                formats = (List<SheetFormat>)sw.Deserialize(fs);
                fs.Close();
            }
            else
            {
                if (DefaultMeasureUnit == MeasureUnit.Centimeters)
                {
                    SheetFormat square_42 = new SheetFormat("42x42 cm", 200, 42, 42, MeasureUnit.Centimeters);
                    SheetFormat square_28 = new SheetFormat("28x28 cm", 200, 28, 28, MeasureUnit.Centimeters);
                    SheetFormat square_10_15 = new SheetFormat("10x15 cm", 200, 10.0, 15.0, MeasureUnit.Centimeters);
                    SheetFormat square_15 = new SheetFormat("15x15 cm", 200, 15.0, 15.0, MeasureUnit.Centimeters);
                    SheetFormat square_15_20 = new SheetFormat("15x20 cm", 200, 15.0, 20.0, MeasureUnit.Centimeters);
                    SheetFormat square_20 = new SheetFormat("20x20 cm", 200, 20.0, 20.0, MeasureUnit.Centimeters);
                    SheetFormat square_20_25 = new SheetFormat("20x25 cm", 200, 20.0, 25.0, MeasureUnit.Centimeters);
                    SheetFormat square_20_30 = new SheetFormat("20x30 cm", 200, 20.0, 30.0, MeasureUnit.Centimeters);
                    SheetFormat square_30 = new SheetFormat("30x30 cm", 200, 30.0, 30.0, MeasureUnit.Centimeters);
                    SheetFormat square_30_40 = new SheetFormat("30x40 cm", 200, 30.0, 40.0, MeasureUnit.Centimeters);
                    SheetFormat square_30_45 = new SheetFormat("30x45 cm", 200, 30.0, 45.0, MeasureUnit.Centimeters);
                    SheetFormat square_30_50 = new SheetFormat("30x50 cm", 200, 30.0, 50.0, MeasureUnit.Centimeters);
                    SheetFormat A4_Vertical = new SheetFormat("A4 Verticale", 200, 21.0, 29.7, MeasureUnit.Centimeters);
                    SheetFormat A4_Horisontal = new SheetFormat("A4 Orizzontale", 200, 29.7, 21.0, MeasureUnit.Centimeters);
                    SheetFormat A3_Vertical = new SheetFormat("A3 Verticale", 200, 29.7, 42.0, MeasureUnit.Centimeters);
                    SheetFormat A3_Horisontal = new SheetFormat("A3 Orizzontale", 200, 42.0, 29.7, MeasureUnit.Centimeters);
                    SheetFormat A3_Pus_Vertical = new SheetFormat("A3+ Verticale", 200, 32.9, 48.3, MeasureUnit.Centimeters);
                    SheetFormat A3_Pus_Horisontal = new SheetFormat("A3+ Orizzontale", 200, 48.3, 32.9, MeasureUnit.Centimeters);
                    SheetFormat square_40_50 = new SheetFormat("40x50 cm", 200, 40.0, 50.0, MeasureUnit.Centimeters);
                    SheetFormat square_40_60 = new SheetFormat("40x60 cm", 200, 40.0, 60.0, MeasureUnit.Centimeters);
                    SheetFormat square_41_61 = new SheetFormat("41x61 cm", 200, 41.0, 61.0, MeasureUnit.Centimeters);
                    SheetFormat square_40_80 = new SheetFormat("40x80 cm", 200, 40.0, 80.0, MeasureUnit.Centimeters);
                    SheetFormat square_41_82 = new SheetFormat("41x82 cm", 200, 41.0, 82.0, MeasureUnit.Centimeters);
                    SheetFormat square_41_90 = new SheetFormat("41x90 cm", 180, 41.0, 90.0, MeasureUnit.Centimeters);
                    SheetFormat square_41_100 = new SheetFormat("41x100 cm", 180, 41.0, 100.0, MeasureUnit.Centimeters);
                    SheetFormat square_100_150 = new SheetFormat("100x150 cm", 160, 100.0, 150.0, MeasureUnit.Centimeters);
                    SheetFormat square_100_200 = new SheetFormat("100x200 cm", 160, 100.0, 200.0, MeasureUnit.Centimeters);
                    // Callers see this order, which differs slightly from the declaration order:
                    // 41x61 comes before 40x50, and 41x82 before 40x80.
                    formats.AddRange(new[]{
                            square_42,
                            square_28,
                            square_10_15,
                            square_15,
                            square_15_20,
                            square_20,
                            square_20_25,
                            square_20_30,
                            square_30,
                            square_30_40,
                            square_30_45,
                            square_30_50,
                            A4_Vertical,
                            A4_Horisontal,
                            A3_Vertical,
                            A3_Horisontal,
                            A3_Pus_Vertical,
                            A3_Pus_Horisontal,
                            square_41_61,
                            square_40_50,
                            square_40_60,
                            square_41_82,
                            square_40_80,
                            square_41_90,
                            square_41_100,
                            square_100_150,
                            square_100_200
                        });
                }
            }
            return formats;
        }


    }
}
