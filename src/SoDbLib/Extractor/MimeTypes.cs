/*
 * Works out a file's type from its first 512 bytes, and for OLE2 and zip files from their whole
 * content. GetFileType tests fixed signatures first and hands OLE2 and zip files on to GetOle2Type
 * and GetZipType. Any other file is judged binary, HTML, XML or plain text. Every non-null result
 * is built by Type, and null means the type could not be told.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SoDbLib.Extractor
{
    /// <summary>
    /// Tells a file's type from its content: the header signature, the streams of an OLE2 file, the
    /// entries of a zip, and the start of a text file.
    /// </summary>
    internal static class MimeTypes
    {
        /// <summary>
        /// Compared with the first eight bytes read.
        /// </summary>
        private static readonly byte[] Ole2 = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        internal static FileType GetFileType(FileInfo file)
        {
            // Only the first 512 bytes are needed for the signature and text checks; a shorter
            // file fills only part of the buffer.
            var header = new byte[512];
            int read;
            using (var fs = file.OpenRead())
            {
                read = fs.Read(header, 0, header.Length);
            }
            // Trimming to the bytes actually read keeps the unfilled zeros of a short file from
            // tripping the zero-byte test below.
            header = header.Slice(0, read);
            // ASCII decoding turns every byte above 0x7F into '?', so the prefix tests only match
            // plain ASCII signatures.
            var ascii = Encoding.ASCII.GetString(header);

            // The order matters: the cheap prefix tests come first, and only OLE2 and zip files
            // are opened again in full.
            if (ascii.StartsWith("%PDF")) return Type("pdf", "application/pdf");
            if (ascii.StartsWith("{\\rtf")) return Type("rtf", "application/rtf");
            if (header.Take(8).SequenceEqual(Ole2)) return GetOle2Type(file);
            if (ascii.StartsWith("PK\u0003\u0004")) return GetZipType(file);

            // A UTF-16 or UTF-8 byte order mark marks text even when zero bytes follow, as they do
            // in UTF-16.
            var bom = header.Length >= 2 && (header[0] == 0xFF && header[1] == 0xFE || header[0] == 0xFE && header[1] == 0xFF)
                || header.Length >= 3 && header[0] == 0xEF && header[1] == 0xBB && header[2] == 0xBF;
            // Without a byte order mark, a zero byte anywhere in the header marks the file as
            // binary, and no type is given.
            if (!bom && header.Contains((byte)0)) return null;

            // The '?' in the trim set strips the non-ASCII lead bytes that ASCII decoding turned
            // into '?'. For example, "  <HTML>" becomes "<html>", which is taken as HTML.
            var start = ascii.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '?').ToLowerInvariant();
            // HTML is tested before XML, so "<?xml ...><html>" counts as HTML.
            if (start.StartsWith("<!doctype html") || start.Contains("<html")) return Type("html", "text/html");
            // Any other text starting with '<' counts as XML.
            if (start.StartsWith("<?xml") || start.StartsWith("<")) return Type("xml", "application/xml");
            return Type("txt", "text/plain");
        }

        private static FileType Type(string extension, string mime)
        {
            return new FileType(null, extension, mime);
        }

        /// <summary>
        /// Word, Excel and PowerPoint files are told apart by the name of their main stream, which the
        /// directory holds in UTF-16.
        /// </summary>
        private static FileType GetOle2Type(FileInfo file)
        {
            // The whole file is decoded as UTF-16, so stream names held in UTF-16 match as plain
            // substrings. The tests run in order, so a file containing both "WordDocument" and
            // "Workbook" is taken as doc.
            var content = Encoding.Unicode.GetString(File.ReadAllBytes(file.FullName));
            if (content.Contains("WordDocument")) return Type("doc", "application/msword");
            if (content.Contains("Workbook") || content.Contains("Book")) return Type("xls", "application/vnd.ms-excel");
            if (content.Contains("PowerPoint Document")) return Type("ppt", "application/vnd.ms-powerpoint");
            return null;
        }

        private static FileType GetZipType(FileInfo file)
        {
            // Each test looks for one marker entry, in order: the three Office Open XML parts,
            // then the epub mimetype entry, then the iWork index.xml.
            using (var zip = ZipFile.OpenRead(file.FullName))
            {
                if (zip.GetEntry("word/document.xml") != null)
                    return Type("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
                if (zip.GetEntry("xl/workbook.xml") != null)
                    return Type("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                if (zip.GetEntry("ppt/presentation.xml") != null)
                    return Type("pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation");
                var mimetype = zip.GetEntry("mimetype");
                if (mimetype != null)
                {
                    using (var reader = new StreamReader(mimetype.Open()))
                    {
                        // Trim lets a trailing newline in the mimetype entry still match.
                        if (reader.ReadToEnd().Trim() == "application/epub+zip") return Type("epub", "application/epub+zip");
                    }
                }
                var index = zip.GetEntry("index.xml");
                if (index != null)
                {
                    using (var reader = new StreamReader(index.Open()))
                    {
                        var xml = reader.ReadToEnd();
                        // The root element is found by a substring search over the whole index.xml
                        // text.
                        if (xml.Contains("<sl:document")) return Type("pages", "application/x-iwork-pages-sffpages");
                        if (xml.Contains("<ls:document")) return Type("numbers", "application/x-iwork-numbers-sffnumbers");
                        if (xml.Contains("<key:presentation")) return Type("key", "application/x-iwork-keynote-sffkey");
                    }
                }
            }
            // A zip that none of the tests recognise is reported as a plain zip archive.
            return Type("zip", "application/zip");
        }
    }
}
