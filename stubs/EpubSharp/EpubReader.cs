// Stand-in for EpubSharp's reader: opens the epub zip, follows the OPF spine and gives the text of
// its XHTML documents (HtmlAgilityPack).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace EpubSharp
{
    public static class EpubReader
    {
        public static EpubBook Read(string filePath, string password)
        {
            var texts = new List<string>();
            using (var zip = ZipFile.OpenRead(filePath))
            {
                var container = Load(zip, "META-INF/container.xml");
                var opfPath = container.Descendants().First(e => e.Name.LocalName == "rootfile").Attribute("full-path").Value;
                var opf = Load(zip, opfPath);
                var baseDir = opfPath.Contains("/") ? opfPath.Substring(0, opfPath.LastIndexOf('/') + 1) : "";
                var manifest = opf.Descendants().Where(e => e.Name.LocalName == "item")
                    .ToDictionary(e => (string)e.Attribute("id"), e => (string)e.Attribute("href"));
                foreach (var itemRef in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
                {
                    if (!manifest.TryGetValue((string)itemRef.Attribute("idref"), out var href)) continue;
                    var entry = zip.GetEntry(baseDir + Uri.UnescapeDataString(href));
                    if (entry == null) continue;
                    var doc = new HtmlDocument();
                    using (var s = entry.Open())
                    {
                        doc.Load(s, Encoding.UTF8);
                    }
                    var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
                    texts.Add(WebUtility.HtmlDecode(body.InnerText).Trim());
                }
            }
            return new EpubBook(string.Join("\n", texts));
        }

        private static XDocument Load(ZipArchive zip, string name)
        {
            using (var s = zip.GetEntry(name).Open())
            {
                return XDocument.Load(s);
            }
        }
    }

    public class EpubBook
    {
        private readonly string _text;

        internal EpubBook(string text)
        {
            _text = text;
        }

        public string ToPlainText() => _text;
    }
}
