// Stand-in for the exchange-file library: an .atfz is a zip holding one XML entry of objects, each
// with its id, document, name, category and parameters.
using System.IO.Compression;
using System.Xml.Linq;

namespace Atfz
{
    public sealed class AtfzObject
    {
        public string Id { get; set; } = string.Empty;
        public string Document { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public Dictionary<string, string> Parameters { get; } = new();
    }

    public static class AtfzFile
    {
        private const string EntryName = "objects.xml";

        public static void Write(string path, IEnumerable<AtfzObject> objects)
        {
            var root = new XElement("Objects", objects.Select(o => new XElement("Object",
                new XAttribute("Id", o.Id), new XAttribute("Document", o.Document),
                new XAttribute("Name", o.Name), new XAttribute("Category", o.Category),
                o.Parameters.Select(p => new XElement("Parameter", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value))))));
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var stream = zip.CreateEntry(EntryName).Open();
            root.Save(stream);
        }

        public static IList<AtfzObject> Read(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry(EntryName) ?? throw new InvalidDataException($"'{path}' is not an exchange file");
            using var stream = entry.Open();
            var objects = new List<AtfzObject>();
            foreach (var element in XElement.Load(stream).Elements("Object"))
            {
                var o = new AtfzObject
                {
                    Id = (string?)element.Attribute("Id") ?? string.Empty,
                    Document = (string?)element.Attribute("Document") ?? string.Empty,
                    Name = (string?)element.Attribute("Name") ?? string.Empty,
                    Category = (string?)element.Attribute("Category") ?? string.Empty,
                };
                foreach (var parameter in element.Elements("Parameter"))
                {
                    o.Parameters[(string)parameter.Attribute("Name")!] = (string?)parameter.Attribute("Value") ?? string.Empty;
                }
                objects.Add(o);
            }
            return objects;
        }
    }
}
