// Stand-in for NRtfTree's RtfTree: loads an RTF file and gives its plain text, handing on to RtfPipe
// (RTF to HTML) and HtmlAgilityPack (HTML to text).
using System.IO;
using System.Net;
using HtmlAgilityPack;

namespace Net.Pelsanex.NRtfTree.Core
{
    public class RtfTree
    {
        public string Text { get; private set; }

        public void LoadRtfFile(string path)
        {
            var html = RtfPipe.Rtf.ToHtml(File.ReadAllText(path));
            var doc = new HtmlDocument();
            doc.LoadHtml(html.Replace("</p>", "</p>\n").Replace("<br>", "\n"));
            Text = WebUtility.HtmlDecode(doc.DocumentNode.InnerText);
        }
    }
}
