using System;
using System.IO;
using System.Xml.Serialization;

namespace GarvaNex
{
    /// <summary>
    /// Options kept across runs, one XML file per option type in the program's folder.
    /// </summary>
    public static class OptionManager
    {
        static string OptionFile(string name)
        {
            return App.programDir + "option_" + name + ".xml";
        }

        /// <summary>
        /// The option of this type saved before, or null.
        /// </summary>
        public static dynamic LoadOption(Type type)
        {
            if (!File.Exists(OptionFile(type.Name))) return null;
            using (FileStream f = new FileStream(OptionFile(type.Name), FileMode.Open))
            {
                return new XmlSerializer(type).Deserialize(f);
            }
        }

        /// <summary>
        /// Saves the value under its type's name, or under name when one is given.
        /// </summary>
        public static void SaveOption(string name, object value)
        {
            if (value == null) return;
            using (FileStream f = new FileStream(OptionFile(name == "" ? value.GetType().Name : name), FileMode.Create))
            {
                new XmlSerializer(value.GetType()).Serialize(f, value);
            }
        }
    }
}
