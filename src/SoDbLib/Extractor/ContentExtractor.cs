/*
 * Turns a supported document into plain text and guesses the language of a text. Extract runs on a
 * thread-pool task and detects the file type through MimeTypes. For formats other than epub, txt,
 * xml and html it first runs the external doctotext program. If that leaves the result null, it
 * falls back to an in-process reader for the format. A failure in either stage is caught and
 * leaves the result null instead of throwing. A lazily built config supplies the paths of
 * doctotext, its log file and the NTextCat profile, and on first use makes doctotext executable on
 * non-Windows systems.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using EpubSharp;
using HtmlAgilityPack;
using Net.Pelsanex.NRtfTree.Core;
using NTextCat;
using Serilog;
using Ude;

namespace SoDbLib.Extractor
{
    internal static class ContentExtractor
    {
        /// <summary>
        /// Extensions that Extract accepts; a file whose detected extension is missing here is
        /// rejected even though its type was recognised.
        /// </summary>
        private static readonly HashSet<string> KnownFormats;

        static ContentExtractor()
        {
            KnownFormats = new HashSet<string>()
            {
                "pdf", "epub", "doc", "xls", "ppt", "docx", "xlsx", 
                "pptx", "pages", "numbers", "key", "rtf", "xml", "html","txt"
            };
            // Set here because the field is readonly with no initializer; the static constructor
            // runs before any Config access can need the lock.
            _configLocker = new object();
            // Registers legacy code-page encodings so Encoding.GetEncoding in ExtractTxt can
            // resolve charsets that .NET Core does not ship by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Convenience overload that discards the detected type.
        /// </summary>
        internal static bool IsFileSupported(FileInfo file)
        {
            return IsFileSupported(file, out FileType type);
        }

        internal static bool IsFileSupported(FileInfo file, out FileType output)
        {
            FileType type = null;

            // Any exception from detection, such as an unreadable file, counts as unsupported, and
            // output is then null.
            try
            {
                type = MimeTypes.GetFileType(file);
            }
            catch (Exception) {}

            // The detected type is passed out even when its extension is not supported, so a
            // caller can still log what was found.
            output = type;
            return type != null && KnownFormats.Contains(type.Extension);
        }

        internal static async Task<string> Extract(FileInfo file)
        {
            // Runs the blocking work, including waiting on the external process, on a thread-pool
            // thread so the caller's thread is not held.
            return await Task.Factory.StartNew(() =>
            {
                if (!IsFileSupported(file, out FileType type))
                    return null;

                Log.Debug($"[Extractor] Extracting {file.FullName}. Type: {type}");
                string result = null;

                try
                {
                    // Some special format cannot be extracted by doctotext
                    switch (type.Extension)
                    {
                        // These four formats skip doctotext, so result stays null and the fallback
                        // switch below always handles them.
                        case "epub":
                        case "txt":
                        case "xml":
                        case "html":
                            break;
                        default:
                            // RunExternalSync throws on a non-zero exit code; the catch below then
                            // leaves result null so the fallback runs.
                            result = DocToTxt(file);
                            break;
                    }
                }
                catch (Exception)
                {
                    
                }
                try
                {
                    // The fallback runs only on null. An empty string from a successful doctotext
                    // run is returned as it is. pdf, doc, xls and ppt have no case here, so a
                    // doctotext failure for them yields null.
                    if (result == null)
                    {
                        switch (type.Extension)
                        {
                            case "pages":
                            case "numbers":
                            case "key":
                                return ExtractIWork(file);
                            case "docx":
                                return ExtractDocx(file);
                            case "xlsx":
                                return ExtractXlsx(file);
                            case "pptx":
                                return ExtractPptx(file);
                            case "xml":
                                return ExtractXml(file);
                            case "html":
                                return ExtractHtml(file);
                            case "rtf":
                                return ExtractRtf(file);
                            case "epub":
                                return ExtractEpub(file);
                            case "txt":
                                return ExtractTxt(file);
                        }
                    }
                }
                catch (Exception)
                {
                    
                }

                return result;
            });
        }

        #region  Extractors.
        private static ExtractorConfig _config;
        private static readonly object _configLocker;

        /// <summary>
        /// Double-checked lazy creation: the first access builds ExtractorConfig under the lock. If
        /// its constructor throws, _config stays null and the next access retries.
        /// </summary>
        private static ExtractorConfig Config
        {
            get
            {
                if (_config != null) return _config;
                lock (_configLocker)
                {
                    if (_config == null)
                    {
                        _config = new ExtractorConfig();
                    }
                    return _config;
                }
            }
        }

        /// <summary>
        /// Holds the paths and tag list shared by the extractors; it is built once through Config.
        /// </summary>
        private class ExtractorConfig
        {
            internal readonly HashSet<string> IgnoredTags = new HashSet<string>()
            {
                "script", "style", "noscript", "meta"
            };
            internal readonly string DocToTxtCmd;
            internal readonly string DocToTxtLogFile;
            internal readonly string NTextCatProfile;

            internal ExtractorConfig()
            {
                // The doctotext binary carries the .exe suffix only on Windows.
                var ext = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vendor");
                var logDir = Directory.GetCurrentDirectory();

                DocToTxtCmd = Path.Combine(dir, $"doctotext{ext}");
                // The log path is resolved against the current working directory, while the
                // binaries are resolved against the application's base directory under vendor.
                DocToTxtLogFile = Path.Combine(logDir, "logs/d2t");
                NTextCatProfile = Path.Combine(dir, "Core14.profile.xml");

                // Runs chmod during construction, so a chmod failure makes the Config getter
                // throw.
                SetExecutable(DocToTxtCmd);
            }
        }

        /// <summary>
        /// With fileType null the command line is --log-file="&lt;cwd&gt;/logs/d2t" "&lt;full file
        /// path&gt;"; a value such as "docx" adds "--docx " in front. The text doctotext writes to
        /// stdout is the result.
        /// </summary>
        private static string DocToTxt(FileInfo file, string fileType = null)
        {
            return RunExternalSync(Config.DocToTxtCmd,
                (fileType != null ? $"--{fileType} " : "")
                + $"--log-file={QuoteArgument(Config.DocToTxtLogFile)} "
                + QuoteArgument(file.FullName));
        }

        /// <summary>
        /// Writes the sheets as comma-separated rows, one line per row, with three extra newlines
        /// between sheets. For example, a row with cells A and B becomes "A,B\n". Last() throws on
        /// a workbook with no worksheets, and First() throws on a sheet with no SheetData; Extract
        /// turns either into null.
        /// </summary>
        private static string ExtractXlsx(FileInfo file)
        {
            var sb = new StringBuilder();
            using (var spreadsheetDoc = SpreadsheetDocument.Open(file.FullName, false))
            {
                var worksheetParts = spreadsheetDoc.WorkbookPart.WorksheetParts.ToArray();
                var lastWorksheetPart = worksheetParts.Last();

                foreach (var worksheetPart in worksheetParts)
                {
                    foreach (var row in worksheetPart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.SheetData>().First().Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
                    {
                        // Kept only for the Any() check below, which separates an empty row from
                        // one with cells.
                        var cells = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                        foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                        {
                            // A shared-string cell stores the index of its text in the workbook's
                            // shared-string table.
                            sb.Append(cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
                                ? spreadsheetDoc.WorkbookPart.SharedStringTablePart.SharedStringTable.ElementAt(int.Parse(cell.CellValue.Text)).InnerText
                                : cell.CellValue?.Text);
                            sb.Append(",");
                        }
                        if (cells.Any())
                        {
                            // Turns the comma appended after the row's last cell into the row's
                            // newline.
                            sb.Replace(',', '\n', sb.Length - 1, 1);
                        }
                        else
                        {
                            // An empty row still produces a line, so row positions are kept in the
                            // output.
                            sb.Append("\n");
                        }
                    }
                    // Reference comparison with the last part, so the separator is not appended
                    // after the final sheet.
                    if (lastWorksheetPart != worksheetPart)
                    {
                        sb.Append("\n\n\n");
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks the slides in SlideIdList order and writes each DrawingML paragraph (a:p) as one
        /// line made of its a:t text runs joined with nothing between them.
        /// </summary>
        private static string ExtractPptx(FileInfo file)
        {
            var sb = new StringBuilder();
            using (var myFather = PresentationDocument.Open(file.FullName, false))
            {
                // The same NameTable is shared by the namespace manager and every XmlDocument, so
                // the "a" prefix resolves in each XPath query.
                var nt = new NameTable();
                var nsManager = new XmlNamespaceManager(nt);
                nsManager.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");

                var presentationPart = myFather.PresentationPart;

                // Iterate through the slides
                foreach (var item in presentationPart.Presentation.SlideIdList)
                {
                    var slideId = (SlideId)item;
                    var slidePart = presentationPart.GetPartById(slideId.RelationshipId) as SlidePart;
                    // Skips a relationship that does not resolve to a SlidePart.
                    if (slidePart == null) continue;

                    var doc = new XmlDocument(nt);
                    // The slide XML is serialised and parsed again so that XPath with a namespace
                    // manager can be used on it.
                    doc.LoadXml(slidePart.RootElement.OuterXml);

                    var bodyNode = doc.SelectNodes("//a:p", nsManager);
                    foreach (var o in bodyNode)
                    {
                        var currentNode = (XmlNode)o;
                        var textNodes = currentNode.SelectNodes(".//a:t", nsManager);
                        foreach (XmlNode subNod in textNodes)
                        {
                            sb.Append(subNod.InnerText);
                        }

                        sb.Append(Environment.NewLine);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes each w:p paragraph as one line. Text runs are copied, w:tab becomes a tab, and
        /// w:br becomes char 11 (vertical tab), so a break inside a paragraph stays distinct from a
        /// paragraph end.
        /// </summary>
        private static string ExtractDocx(FileInfo file)
        {
            var sb = new StringBuilder();
            using (var myFather = WordprocessingDocument.Open(file.FullName, false))
            {
                var nt = new NameTable();
                var nsManager = new XmlNamespaceManager(nt);
                nsManager.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                var doc = new XmlDocument(nt);
                using (var streamReader = new StreamReader(myFather.MainDocumentPart.GetStream()))
                {
                    doc.LoadXml(streamReader.ReadToEnd());
                }

                var bodyNode = doc.SelectNodes("//w:p", nsManager);
                foreach (var o in bodyNode)
                {
                    var currentNode = (XmlNode)o;
                    // The union query returns nodes in document order, so tabs and breaks stay
                    // where they sit among the text runs.
                    var textNodes = currentNode.SelectNodes(".//w:t | .//w:tab | .//w:br", nsManager);
                    foreach (XmlNode subNode in textNodes)
                    {
                        switch (subNode.Name)
                        {
                            case "w:t":
                                sb.Append(subNode.InnerText);
                                break;
                            case "w:tab":
                                sb.Append("\t");
                                break;
                            case "w:br":
                                sb.Append((char) 11);
                                break;
                        }
                    }
                    sb.Append(Environment.NewLine);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Puts the value of every text node in the XML document on its own line, in document
        /// order.
        /// </summary>
        private static string ExtractXml(FileInfo file)
        {
            var text = "";
            var getText = XDocument.Load(file.FullName).DescendantNodes().OfType<XText>();
            foreach (var xText in getText)
            {
                // OfType<XText> also yields XCData nodes; this check keeps only plain text nodes.
                if (xText.NodeType == XmlNodeType.Text)
                {
                    text += xText.Value + "\n";
                }
            }

            return text;
        }

        private static string ExtractHtml(FileInfo file)
        {
            var doc = new HtmlDocument();
            doc.Load(file.FullName);
            // ToList copies the matches before any removal, so Descendants is not enumerated while
            // the tree is being changed.
            doc.DocumentNode.Descendants().Where(n => Config.IgnoredTags.Contains(n.Name))
                .ToList().ForEach(n => n.Remove());
            // Returns only the body's text with script, style, noscript and meta content removed;
            // text in the head is left out.
            return doc.DocumentNode.SelectSingleNode("//body").InnerText;
        }

        private static string ExtractRtf(FileInfo file)
        {
            var rtfTree = new RtfTree();
            rtfTree.LoadRtfFile(file.FullName);
            return rtfTree.Text;
        }

        private static string ExtractEpub(FileInfo file)
        {
            var book = EpubReader.Read(file.FullName, null);
            return book.ToPlainText();
        }

        /// <summary>
        /// Ude reads the whole stream to guess a charset, and the file is then read a second time
        /// by path with that encoding. The result is null when no charset is found or the encoding
        /// cannot be created.
        /// </summary>
        private static string ExtractTxt(FileInfo file)
        {
            using (var fs = File.OpenRead(file.FullName))
            {
                var cdet = new CharsetDetector();
                cdet.Feed(fs);
                cdet.DataEnd();
                if (cdet.Charset != null)
                {
                    try
                    {
                        // Ude's "Big-5" name is rewritten to the "big5" name before it is passed
                        // to Encoding.GetEncoding.
                        string encoding = cdet.Charset == "Big-5" ? "big5" : cdet.Charset;
                        return File.ReadAllText(file.FullName, Encoding.GetEncoding(encoding));
                    }
                    catch (Exception){}
                }
            }
            return null;
        }

        private static string ExtractIWork(FileInfo file)
        {
            return null;
        }
        #endregion

        #region Utils
        /// <summary>
        /// Only non-Windows systems need the execute bit; a non-zero chmod exit throws through
        /// RunExternalSync.
        /// </summary>
        private static void SetExecutable(string filePath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }
            RunExternalSync("/bin/chmod", "+x " + QuoteArgument(filePath));
        }

        /// <summary>
        /// Applies Windows command-line quoting. Backslashes right before a quote are doubled and
        /// the quote is escaped, so a\"b becomes "a\\\"b". Trailing backslashes are doubled so they
        /// cannot escape the closing quote, so C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
        
        /// <summary>
        /// Runs a program to completion and returns its stdout; a non-zero exit throws with the
        /// collected stderr as the message. By default the working directory is the program's own
        /// folder; for example, /bin/chmod runs in /bin.
        /// </summary>
        private static string RunExternalSync(string cmdFilePath, string arguments, string workDir = null)
        {
            using (var evt = new ManualResetEvent(false))
            {
                // Start the extraction process
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = cmdFilePath;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WorkingDirectory = workDir ?? Path.GetDirectoryName(cmdFilePath);
                    int exitCode = 0;
                    StringBuilder output = new StringBuilder();
                    StringBuilder error = new StringBuilder();
                    // Output events arrive on other threads, so each buffer is locked while it is
                    // appended to and while it is read.
                    process.OutputDataReceived += (sender, e) => {
                        if (e.Data != null)
                        {
                            lock (output)
                            {
                                output.AppendLine(e.Data);
                            }
                        }
                    };

                    process.ErrorDataReceived += (sender, e) => {
                        if (e.Data != null)
                        {
                            lock (error)
                            {
                                error.AppendLine(e.Data);
                            }
                        }
                    };

                    // Without this flag the Exited event is not raised and evt.WaitOne would block
                    // forever.
                    process.EnableRaisingEvents = true;
                    process.Exited += (sender, e) => {
                        // The exit code is captured in the closure so it can be checked after both
                        // waits.
                        exitCode = process.ExitCode;
                        evt.Set();
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Exited can fire before all redirected lines are delivered; WaitForExit also
                    // waits for the output to end.
                    evt.WaitOne();
                    process.WaitForExit();
                    if (exitCode != 0)
                    {
                        lock (error)
                        {
                            throw new Exception(error.ToString());
                        }
                    }

                    lock (output)
                    {
                        return output.ToString();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Ranks languages with NTextCat on the first 300 characters. A new identifier is loaded
        /// from the profile file on every call. A null input throws at Substring.
        /// </summary>
        public static string DetermineLanguage(string input)
        {
            var factory = new RankedLanguageIdentifierFactory();
            var identifier = factory.Load(Config.NTextCatProfile);
            var languages = identifier.Identify(input.Substring(0, Math.Min(input.Length, 300)));
            var bestLanguage = languages.FirstOrDefault()?.Item1.Iso639_3;
            // The ranked result is trusted for a Korean, Chinese or Japanese guess, or for any
            // input longer than 15 characters. Short inputs that get another guess are checked
            // again by Unicode ranges.
            if (bestLanguage == "kor" || bestLanguage == "zho" || bestLanguage == "jpn" || input.Length > 15)
            {
                return bestLanguage;
            }

            Log.Debug("[Extractor] Try detect with unicode range");

            // The three sets of ranges do not overlap, so each character adds to at most one
            // count.
            int chineseCount = 0, japaneseCount = 0, koreanCount = 0;
            for (int i = input.Length - 1; i >= 0; i--)
            {
                int code = input[i];
                if ((code >= '\u1100' && code <= '\u11ff') ||
                    (code >= '\u3130' && code <= '\u318f') ||
                    (code >= '\uac00' && code <= '\ud7af'))
                {
                    koreanCount++;
                }
                if ((code >= '\u3040' && code <= '\u309f') ||
                    (code >= '\u30a0' && code <= '\u30ff'))
                {
                    japaneseCount++;
                }
                if ((code >= '\u2e80' && code <= '\u2fd5') ||
                    (code >= '\u3190' && code <= '\u319f') ||
                    (code >= '\u3400' && code <= '\u4dbf') ||
                    (code >= '\u4e00' && code <= '\u9fcc'))
                {
                    chineseCount++;
                }
            }

            // The threshold is 40% of the length with integer division; for a 12-character input,
            // halfLength is 4, so at least 5 matching characters are needed.
            int halfLength = input.Length * 4 / 10;
            // Chinese is tested first, so with a 12-character input that has 6 ideographs and 6
            // kana the result is zho.
            if (chineseCount > halfLength)
            {
                Log.Debug("[Extractor] Detected chinese with UnicodeRange");
                return "zho";
            }
            if (japaneseCount > halfLength)
            {
                Log.Debug("[Extractor] Detected japanese with UnicodeRange");
                return "jpn";
            }
            if (koreanCount > halfLength)
            {
                Log.Debug("[Extractor] Detected korean with UnicodeRange");
                return "kor";
            }

            // When no count passes the threshold, the NTextCat guess is returned, which may be
            // null; for an empty input every count stays 0 and this line is reached.
            return bestLanguage;
        }
    }
}
