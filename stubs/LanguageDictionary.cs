// Stand-in for Tomers.WPF.Localization (LanguageDictionary): reads Languages/en-US.xml
// beside the program and translates by Id and attribute name; not the real library.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tomers.WPF.Localization
{
    public class LanguageDictionary
    {
        private static LanguageDictionary current;
        private readonly XDocument document;

        private LanguageDictionary(string path)
        {
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Dictionary"));
        }

        public static LanguageDictionary Current
        {
            get
            {
                if (current == null)
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "en-US.xml");
                    current = new LanguageDictionary(path);
                }
                return current;
            }
        }

        public T Translate<T>(string id, string property)
        {
            XAttribute attribute = document.Root.Elements("Value")
                .Where(e => (string)e.Attribute("Id") == id)
                .Select(e => e.Attribute(property))
                .FirstOrDefault(a => a != null);
            if (attribute == null)
            {
                return default(T);
            }
            return (T)Convert.ChangeType(attribute.Value, typeof(T));
        }
    }
}
