/*
 * Translates UI text by looking each string up in a per-language XML dictionary from the lang
 * folder, and returns the input unchanged when the language is it-IT or no entry matches. The
 * constructor reads a lang= line from Install.ini in the program folder and passes its value to
 * the CurrentLanguageKey setter, which loads the matching XML file. SetStartupLanguage works the
 * other way: it turns a display label into a code and rewrites Install.ini, so the choice takes
 * effect the next time a translator is constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using BelroTor;
namespace GarvaNex
{
    public class DefaultTranslator : i18n
    {
        /// <summary>
        /// Maps each entry's name attribute to its value attribute for the current language; the
        /// CurrentLanguageKey setter refills it.
        /// </summary>
        private Dictionary<string, string> _langDict = new Dictionary<string, string>();
        /// <summary>
        /// Looked up by GetProductString with the same it-IT and missing-key fallbacks as
        /// _langDict.
        /// </summary>
        private Dictionary<string, string> _productDict = new Dictionary<string, string>();
        /// <summary>
        /// Folder dove sono i file di lingua
        /// </summary>
        public static string langDir
        {
            get
            {
                // Creates the folder on first access if it is missing, so callers can append a
                // file name without checking that the folder exists.
                string product_directory = App.programDir + "lang\\";
                if (!Directory.Exists(product_directory)) Directory.CreateDirectory(product_directory);
                return product_directory;
            }
        }
        
        public string CurrentLanguageLabel
        {
            get
            {
                // The key is compared in lower case, so "EN-EN" and "en-en" both give "English";
                // any unlisted key gives an empty string.
                switch (_langKey.ToLower())
                {
                    case "it-it":
                        return "Italiano";
                    case "en-en":
                        return "English";
                    case "de-de":
                        return "German";
                    case "es-es":
                        return "Spanish";
                    case "pt-pt":
                        return "Portuguese";
                    case "fr-fr":
                        return "Français";
                    case "zh-cn":
                        return "Traditional Chinese";
                    default:
                        return "";
                }
            }
        }

        public string CurrentLanguageKey
        {
            get
            {
                return _langKey;
            }

            set
            {
                // The key is stored before loading; if the file is missing or fails to load, it is
                // reset to "it-IT", which makes GetString return its input unchanged.
                _langKey = value;
            if (File.Exists(langDir + _langKey + ".xml"))
            {
                    try {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(langDir + _langKey + ".xml");

                        // Only entry elements directly under the root element are read; for
                        // example, <entry name="Apri" value="Open"/> maps "Apri" to "Open".
                        XmlNodeList xmlNodeList = doc.DocumentElement.SelectNodes("entry");

                        // Cleared only after Load succeeds. If loading throws, the old entries
                        // stay, but they are ignored because the key falls back to it-IT.
                        _langDict.Clear();
                        int counter = 0;

                        foreach (XmlNode node in xmlNodeList)
                        {
                            if (node.Attributes.Count > 0)
                            {
                                // Entries that lack either attribute are skipped.
                                if (node.Attributes["name"] != null && node.Attributes["value"] != null)
                                {
                                    try
                                    {
                                        // A duplicate name makes Add throw; the exception is
                                        // swallowed, so the first value for a name wins.
                                        _langDict.Add(node.Attributes["name"].Value, node.Attributes["value"].Value);
                                    }
                                    catch (Exception)
                                    {
                                    }

                                }
                            }
                            counter++;
                        }

                    }
                    catch (Exception)
                    {

                        _langKey = "it-IT";

                    }
                }
                else
                {
                    _langKey = "it-IT";

                }
        }
        }
        private string _langKey = "it-IT";

        public DefaultTranslator()
        {
            // Used when Install.ini is missing, cannot be read, or has no lang= line.
            string langDefault=  "it-IT";
            if (File.Exists(App.programDir + "Install.ini"))
            {
                try
                {
                    var lines = File.ReadLines(App.programDir + "Install.ini");
                   
                    foreach (var line in lines)
                        if (line.Trim() != "")
                        {
                            if (line.ToLower().StartsWith("lang="))
                            {
                               // The value is lower-cased, so a line "Lang= EN-EN " becomes
                               // "en-en"; a later lang= line overrides an earlier one.
                               langDefault =  line.ToLower().Replace("lang=", "").Trim();
                            }

                        }
                }
                catch
                {
                   
                }
            }
            if (langDefault.ToLower() != "it-IT")
            {
                // Goes through the setter, so the file langDir + langDefault + ".xml" is loaded
                // here.
                CurrentLanguageKey = langDefault;
            }
        }

       
      
        public string GetProductString(string original)
        {

            // it-IT is the untranslated base language, so no lookup is made.
            if (_langKey.ToLower() == "it-it") return original;
            if (_productDict.ContainsKey(original)) return _productDict[original];
            return original;
        }
        public string GetString(string original)
        {
            // A null is passed back rather than used as a dictionary key, because ContainsKey
            // throws on null.
            if (original == null) return original;
            if (_langKey.ToLower() == "it-it") return original;
            if (_langDict.ContainsKey(original)) return _langDict[original];
            return original;

        }
        /// <summary>
        /// Impostazione lingua in fase iniziale
        /// </summary>
        /// <param name="langKey"></param>
        public void SetStartupLanguage(string langKey)
        {
            // Any label that is not listed, including "Italiano", leaves the code at it-IT.
            string langCode = "it-IT";
            switch (langKey)
            {
                case "Italiano":
                    break;
                case "English":
                    langCode = "en-EN";
                    break;
                case "German":
                    langCode = "de-DE";
                    break;
                case "Spanish":
                    langCode = "es-ES";
                    break;
                case "Portuguese":
                    langCode = "pt-PT";
                    break;
                case "Français":
                    langCode = "fr-FR";
                    break;
                case "Traditional Chinese":
                    langCode = "zh-CN";
                    break;
            }
            // Collects the Install.ini lines to write back; blank lines are dropped and each lang=
            // line is replaced with the new code.
            List<string> ParametriGenerali_tmp = new List<string>();
            StreamWriter writer;
            if (File.Exists(App.programDir + "Install.ini"))
            {
                try
                {
                    var lines = File.ReadLines(App.programDir + "Install.ini");
                    foreach (var line in lines)
                        if (line.Trim() != "")
                        {
                            if (line.ToLower().StartsWith("lang="))
                            {
                                ParametriGenerali_tmp.Add("lang=" + langCode);
                            }
                            else
                            {
                                ParametriGenerali_tmp.Add(line);
                            }

                        }
                }
                catch
                {
                    
                }
            }
            // Appends a lang= line when the file had none or did not exist. An existing line was
            // already rewritten to this exact text, so no duplicate is added.
            if (!ParametriGenerali_tmp.Contains("lang=" + langCode))
                ParametriGenerali_tmp.Add("lang=" + langCode);

            // append is false, so the whole file is overwritten, or created if it is missing;
            // write errors are not caught here.
            writer = new StreamWriter(App.programDir + "Install.ini", false);

            foreach (string line in ParametriGenerali_tmp)
            {
                writer.WriteLine(line);
            }

            writer.Close();
        }

  
    }
}
