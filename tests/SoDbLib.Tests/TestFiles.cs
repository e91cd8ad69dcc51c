/*
 * Writes small Word, Excel, PowerPoint, EPUB and PDF files into a given folder, each holding the
 * given text, for tests that need real documents. The Office files are built with the Open XML SDK
 * and contain only the parts needed for the text. The EPUB is a zip written entry by entry. The
 * PDF is assembled by hand as ASCII with its own cross-reference table. Each method returns the
 * path it wrote, and the file name is fixed per format, except that Xlsx picks one of two names.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SoDbLib.Tests
{
    /// <summary>
    /// Tiny documents of each format, made in a folder, each holding the given text.
    /// </summary>
    internal static class TestFiles
    {
        internal static string Docx(string folder, string text)
        {
            var path = Path.Combine(folder, "doc.docx");
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                // One paragraph with a single run holding the text.
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
            }
            return path;
        }

        /// <summary>
        /// A shared string is kept in the workbook's table, as Excel and LibreOffice save text.
        /// </summary>
        internal static string Xlsx(string folder, string text, bool shared = false)
        {
            // The two variants get different names, so both can sit in one folder.
            var path = Path.Combine(folder, shared ? "shared.xlsx" : "sheet.xlsx");
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbook = doc.AddWorkbookPart();
                workbook.Workbook = new S.Workbook();
                if (shared)
                {
                    workbook.AddNewPart<SharedStringTablePart>().SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text(text)));
                }
                var sheet = workbook.AddNewPart<WorksheetPart>();
                // The row has one cell. In the shared case the cell stores "0", the index of the
                // only table item; otherwise the String type keeps the text in the cell itself.
                sheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(shared
                    ? new S.Cell { DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") }
                    : new S.Cell { DataType = S.CellValues.String, CellValue = new S.CellValue(text) })));
                // Added after the worksheet part exists, because the sheet entry needs that part's
                // relationship id from GetIdOfPart.
                workbook.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "One" }));
            }
            return path;
        }

        internal static string Pptx(string folder, string text)
        {
            var path = Path.Combine(folder, "slides.pptx");
            using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
            {
                var presentation = doc.AddPresentationPart();
                var slide = presentation.AddNewPart<SlidePart>();
                slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(
                    new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text))))))));
                presentation.Presentation = new P.Presentation(new P.SlideIdList(
                    new P.SlideId { Id = 256U, RelationshipId = presentation.GetIdOfPart(slide) }));
            }
            return path;
        }

        internal static string Epub(string folder, string text)
        {
            var path = Path.Combine(folder, "book.epub");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Add(string name, string content)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(content);
                }
                // The mimetype entry is written first, where EPUB readers look for it.
                Add("mimetype", "application/epub+zip");
                // container.xml points to the package file, whose manifest and spine list one
                // XHTML chapter holding the text.
                Add("META-INF/container.xml", "<?xml version=\"1.0\"?><container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>" +
                    "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
                Add("OEBPS/content.opf", "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\"><manifest>" +
                    "<item id=\"c1\" href=\"ch1.xhtml\" media-type=\"application/xhtml+xml\"/></manifest><spine><itemref idref=\"c1\"/></spine></package>");
                Add("OEBPS/ch1.xhtml", $"<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p>{text}</p></body></html>");
            }
            return path;
        }

        /// <summary>
        /// A one-page pdf; without text its page has no content.
        /// </summary>
        internal static string Pdf(string folder, string name, string text)
        {
            // Begins text, selects Helvetica as /F1 at 12 pt, moves to 72,720, shows the text and
            // ends text. With null text the content stream is empty.
            var stream = text == null ? "" : $"BT /F1 12 Tf 72 720 Td ({text}) Tj ET";
            // Objects are numbered from 1 in this order, so "2 0 R" is the page tree, "4 0 R" the
            // content stream and "5 0 R" the font.
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            // Each offset is the builder's length before the object is appended. The header
            // "%PDF-1.4\n" is 9 characters, so object 1 starts at 9.
            var offsets = objects.Select((o, i) =>
            {
                var offset = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n");
                return offset;
            }).ToList();
            var xref = pdf.Length;
            // The table opens with object 0, a free entry with generation 65535. Each entry is
            // exactly 20 bytes, such as "0000000009 00000 n \n" for object 1.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            // /Size counts object 0 as well, so it is 6 here. startxref gives the offset of the
            // xref table, so readers can find it from the end of the file.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            var path = Path.Combine(folder, name);
            // The offsets and /Length count characters, so they match byte positions only while
            // the text is ASCII.
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }
}
