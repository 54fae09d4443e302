// Stand-in for the configuration server's client (SaciReferences.ConfigurationServices): every value is read
// from Settings.xml next to the program, laid out as <application name><section name><entry key value description/>.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SaciReferences.ConfigurationServices
{
    public class entry
    {
        public string valueField;
        public string descriptionField;
    }

    public class ConfigurationClient
    {
        public static string SettingsFile = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");

        private static IEnumerable<XElement> Section(string application, string section)
        {
            return XDocument.Load(SettingsFile).Root.Elements("application")
                .Where(a => (string)a.Attribute("name") == application)
                .Elements("section").Where(s => (string)s.Attribute("name") == section)
                .Elements("entry");
        }

        private static entry ToEntry(XElement e)
        {
            return new entry { valueField = (string)e.Attribute("value"), descriptionField = (string)e.Attribute("description") };
        }

        public string GetValue(string application, string section, string key)
        {
            entry e = GetEntryValue(application, section, key);
            return e == null ? null : e.valueField;
        }

        public entry GetEntryValue(string application, string section, string key)
        {
            XElement e = Section(application, section).FirstOrDefault(x => (string)x.Attribute("key") == key);
            return e == null ? null : ToEntry(e);
        }

        public Dictionary<string, entry> GetValues(string application, string section)
        {
            return Section(application, section).ToDictionary(x => (string)x.Attribute("key"), ToEntry);
        }

        public void Close() { }

        public void Abort() { }
    }
}
