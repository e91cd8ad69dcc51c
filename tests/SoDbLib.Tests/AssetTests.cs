/*
 * Tests how a library handles asset files: adding them by copy, move or link, full-text search
 * over text drawn from many formats, language detection, PDF text supplied by the client, opening,
 * deletion, and syncing of stored files changed on disk. Each test opens its own library in a
 * using block, writes source files into a new folder from TestService.NewFolder, and drives the
 * library by method name through lib.Call, reading JSON results. Search results can lag behind the
 * calls, so searches that must find something go through SearchUntilFound. Each event wait starts
 * from the event count taken before the change, so an older event of the same name cannot satisfy
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoDbLib.Tests
{
    public class AssetTests
    {
        /// <summary>
        /// Polls the search up to 300 times with 100 ms pauses, about 30 seconds in all, and
        /// returns the first non-empty result. On timeout it returns an empty array, so the
        /// caller's Assert.Single or Equal reports the failure. simple is passed on as the search
        /// call's third argument.
        /// </summary>
        internal static JArray SearchUntilFound(OpenLibrary lib, string query, bool simple = false)
        {
            for (var i = 0; i < 300; i++)
            {
                var found = (JArray)lib.Call("search", query, simple);
                if (found.Count > 0) return found;
                Thread.Sleep(100);
            }
            return new JArray();
        }

        /// <summary>
        /// Writes text to folder/name and returns the full path; a null encoding means UTF-8.
        /// </summary>
        private static string Write(string folder, string name, string text, Encoding encoding = null)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text, encoding ?? Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// The same source is copied twice. The second copy is expected to be stored as paper1.txt,
        /// so a clash of names gets a numbered name and does not overwrite the first copy.
        /// </summary>
        [Fact]
        public void AddAssetCopiesMovesOrLinks()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var folder = TestService.NewFolder("files");
                var source = Write(folder, "paper.txt", "copied text");
                var first = (string)lib.Call("addAsset", item, source, "copy");
                var second = (string)lib.Call("addAsset", item, source, "copy");
                // Copied and moved files are expected under <library>/assets/<item id>.
                var stored = Path.Combine(lib.Path, "assets", item);
                Assert.True(File.Exists(Path.Combine(stored, "paper.txt")));
                Assert.True(File.Exists(Path.Combine(stored, "paper1.txt")));
                // A copy leaves the source in place; the move below removes it.
                Assert.True(File.Exists(source));

                var moved = Write(folder, "moved.txt", "moved text");
                lib.Call("addAsset", item, moved, "move");
                Assert.False(File.Exists(moved));
                Assert.True(File.Exists(Path.Combine(stored, "moved.txt")));

                var linked = (string)lib.Call("addAsset", item, Write(folder, "linked.txt", "linked text"), "link");
                // Assets of the item, keyed by id: paper.txt, paper1.txt, moved.txt and linked.txt
                // make four.
                var assets = lib.Call("getDocs", "AST", item).Cast<JObject>().ToDictionary(a => (string)a["id"]);
                Assert.Equal(4, assets.Count);
                Assert.Equal("paper1.txt", (string)assets[second]["name"]);
                // Only the linked asset carries link = true, since that file is left where it was.
                Assert.False((bool)assets[first]["link"]);
                Assert.True((bool)assets[linked]["link"]);
                // The library holds just this one item, so Single is valid, and its c_asset count
                // must match the four assets.
                Assert.Equal(4, (int)lib.Call("getDocs", "I").Single()["c_asset"]);
            }
        }

        [Fact]
        public void TextOfEachFormatIsFound()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "formats" });
                var folder = TestService.NewFolder("formats");
                var files = new[]
                {
                    Tuple.Create(Write(folder, "a.txt", "plain alpaca text"), "alpaca"),
                    Tuple.Create(Write(folder, "b.txt", "Un café à Zürich, très élégant, où l'on boit beaucoup de thé.", Encoding.GetEncoding(1252)), "zürich"),
                    Tuple.Create(Write(folder, "b2.txt", "Die Küstenerosion nimmt zu."), "küstenerosion"),
                    Tuple.Create(Write(folder, "c.html", "<html><head><script>var scripted = 1;</script></head><body><p>bonobo page</p></body></html>"), "bonobo"),
                    Tuple.Create(Write(folder, "d.xml", "<?xml version=\"1.0\"?><root><v>cassowary</v></root>"), "cassowary"),
                    Tuple.Create(Write(folder, "e.rtf", @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0\pard dugong story\par}"), "dugong"),
                    Tuple.Create(TestFiles.Docx(folder, "echidna document"), "echidna"),
                    Tuple.Create(TestFiles.Xlsx(folder, "flamingo"), "flamingo"),
                    Tuple.Create(TestFiles.Xlsx(folder, "flamingoria", true), "flamingoria"),
                    Tuple.Create(TestFiles.Pptx(folder, "gecko slide"), "gecko"),
                    Tuple.Create(TestFiles.Epub(folder, "hedgehog chapter"), "hedgehog"),
                    Tuple.Create(TestFiles.Pdf(folder, "i.pdf", "ibis printed words"), "ibis"),
                };
                // The count is taken before the files are added, so the wait below takes only a
                // DbFtsUpdated raised after them.
                var count = lib.Client.Events.Count;
                // ids[i] lines up with files[i], which the loop relies on to check each hit.
                var ids = files.Select(f => (string)lib.Call("addAsset", item, f.Item1, "copy")).ToList();
                lib.Client.WaitEvent("DbFtsUpdated", null, count);
                // Each search word occurs in just one file, so it must give exactly one hit: the
                // asset itself, with the item as both itemId and parentId, type AST, and a snippet
                // holding a <B> highlight. The searches use lower case, for example "zürich" for
                // "Zürich" in the code-page 1252 file, so matching is expected to ignore case.
                for (var i = 0; i < files.Length; i++)
                {
                    var found = SearchUntilFound(lib, files[i].Item2);
                    var hit = Assert.Single(found);
                    Assert.Equal(ids[i], (string)hit["id"]);
                    Assert.Equal(item, (string)hit["itemId"]);
                    Assert.Equal(item, (string)hit["parentId"]);
                    Assert.Equal("AST", (string)hit["type"]);
                    Assert.Contains("<B>", (string)hit["snippet"]);
                }
                // "scripted" occurs only inside the script element of c.html, so script text must
                // stay out of the index. A single search suffices here because the loop above has
                // already waited for every file to be indexed.
                Assert.Empty(lib.Call("search", "scripted", false));
                // In simple mode "ibis words" matches "ibis printed words", so the words need not
                // be adjacent. "alpaca ibis" spans two different assets and must find nothing, so
                // all words have to occur in one document.
                Assert.Single(SearchUntilFound(lib, "ibis words", true));
                Assert.Empty(lib.Call("search", "alpaca ibis", true));
                // A query with an unclosed parenthesis and quote in full mode is expected to
                // return an empty result.
                Assert.Empty(lib.Call("search", "(alpaca \"ibis", false));
            }
        }

        [Fact]
        public void ItemTakesTheLanguageOfItsText()
        {
            using (var lib = new OpenLibrary())
            {
                var folder = TestService.NewFolder("lang");
                var english = lib.AddItem(new { doctype = "gnrc", title = "en" });
                var chinese = lib.AddItem(new { doctype = "gnrc", title = "zh" });
                var set = lib.AddItem(new { doctype = "gnrc", title = "set", lang = "deu" });
                var russian = lib.AddItem(new { doctype = "gnrc", title = "ru" });
                var digits = lib.AddItem(new { doctype = "gnrc", title = "digits" });
                // The same English text is linked to two items. The one added with lang "deu" must
                // keep that value, so a language set by the user is not replaced by detection.
                var text = Write(folder, "en.txt", "The results of the experiment show that the method works well on every data set we tried.");
                lib.Call("addAsset", english, text, "link");
                lib.Call("addAsset", set, text, "link");
                lib.Call("addAsset", chinese, Write(folder, "zh.txt", "我们研究自然语言处理的方法，并在多个数据集上进行了实验。"), "link");
                lib.Call("addAsset", russian, Write(folder, "ru.txt", "Результаты эксперимента показывают, что метод хорошо работает на всех наборах данных."), "link");
                lib.Call("addAsset", digits, Write(folder, "digits.txt", "3.14159 2.71828 1.41421 1.73205"), "link");
                // Languages are read straight after the addAsset calls without polling, so
                // detection is expected to be done when addAsset returns.
                var items = lib.Call("getDocs", "I").Cast<JObject>().ToDictionary(i => (string)i["id"]);
                Assert.Equal("eng", (string)items[english]["lang"]);
                Assert.Equal("zho", (string)items[chinese]["lang"]);
                Assert.Equal("deu", (string)items[set]["lang"]);
                Assert.Equal("rus", (string)items[russian]["lang"]);
                // Text of digits and punctuation alone must leave the language empty.
                Assert.Equal("", (string)items[digits]["lang"]);
                // The Chinese text has no spaces, and a phrase from its middle must still find the
                // item.
                Assert.Equal(chinese, (string)SearchUntilFound(lib, "自然语言").Single()["itemId"]);
            }
        }

        /// <summary>
        /// A PDF made without text cannot give words on its own. The test expects a DbExtractPdf
        /// event with the asset id and the file's URL, then plays the client's part by calling
        /// indexPdf with the recognised text and an array of annotations.
        /// </summary>
        [Fact]
        public void PdfWithoutTextIsExtractedByTheUi()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "scan" });
                var pdf = TestFiles.Pdf(TestService.NewFolder("scan"), "scan.pdf", null);
                var asset = (string)lib.Call("addAsset", item, pdf, "link");
                var extract = lib.Client.WaitEvent("DbExtractPdf")["payload"];
                Assert.Equal(asset, (string)extract["id"]);
                Assert.Equal(new Uri(pdf).AbsoluteUri, (string)extract["url"]);

                // Count taken before indexPdf, so only the DbAnnotationUpdated it causes is taken.
                // That event's payload id is the item, not the asset.
                var count = lib.Client.Events.Count;
                lib.Call("indexPdf", asset, "okapi recognised text", new JArray(new JObject { ["id"] = "anno1", ["title"] = "Remark", ["contents"] = "narwhal comment" }));
                Assert.Equal(item, (string)lib.Client.WaitEvent("DbAnnotationUpdated", null, count)["payload"]["id"]);
                Assert.Equal(asset, (string)SearchUntilFound(lib, "okapi").Single()["id"]);
                // The annotation is indexed as its own hit, with its own id, type ANNO and the
                // asset as parent.
                var anno = SearchUntilFound(lib, "narwhal").Single();
                Assert.Equal("anno1", (string)anno["id"]);
                Assert.Equal("ANNO", (string)anno["type"]);
                Assert.Equal(asset, (string)anno["parentId"]);
            }
        }

        [Fact]
        public void OpenAssetAsksTheUiToOpenIt()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var asset = (string)lib.Call("addAsset", item, Write(TestService.NewFolder("open"), "open.txt", "text"), "copy");
                lib.Call("openAsset", asset);
                // openAsset is expected to send an OpenFile event whose payload is the stored
                // copy's full path under the library's assets folder.
                Assert.Equal(Path.Combine(lib.Path, "assets", item, "open.txt"), (string)lib.Client.WaitEvent("OpenFile")["payload"]);
            }
        }

        [Fact]
        public void DeleteRecyclesStoredFilesAndIndex()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var folder = TestService.NewFolder("del");
                var asset = (string)lib.Call("addAsset", item, Write(folder, "one.txt", "quetzal"), "copy");
                lib.Call("addAsset", item, Write(folder, "two.txt", "tapir"), "copy");
                // Waiting until the word is found first means the empty search after the delete
                // shows that the entry was removed, not that it was never indexed.
                Assert.Single(SearchUntilFound(lib, "quetzal"));
                lib.Call("deleteDocs", new JArray(asset));
                Assert.False(File.Exists(Path.Combine(lib.Path, "assets", item, "one.txt")));
                Assert.Empty(lib.Call("search", "quetzal", false));
                // Only two.txt remains for the item.
                Assert.Single(lib.Call("getDocs", "AST", item));

                Assert.Single(SearchUntilFound(lib, "tapir"));
                // Deleting the item must remove its whole assets folder and the index entries of
                // its remaining asset.
                lib.Call("deleteDocs", new JArray(item));
                Assert.False(Directory.Exists(Path.Combine(lib.Path, "assets", item)));
                Assert.Empty(lib.Call("search", "tapir", false));
            }
        }

        [Fact]
        public void StoredFilesChangedOutsideAreSynced()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var folder = TestService.NewFolder("sync");
                var gone = (string)lib.Call("addAsset", item, Write(folder, "gone.txt", "walrus"), "copy");
                lib.Call("addAsset", item, Write(folder, "changed.txt", "wombat"), "copy");
                Assert.Single(SearchUntilFound(lib, "walrus"));
                Assert.Single(SearchUntilFound(lib, "wombat"));

                var count = lib.Client.Events.Count;
                var changed = Path.Combine(lib.Path, "assets", item, "changed.txt");
                // The write time is set a minute ahead, so the rewritten file reads as newer than
                // the stored copy even if both writes fall within the file system's time
                // resolution.
                File.WriteAllText(changed, "yak");
                File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
                File.Delete(Path.Combine(lib.Path, "assets", item, "gone.txt"));
                lib.Client.WaitEvent("DbUpdatedExt", null, count);
                // A sync that the copies started may have seen part of the change; the next one sees the rest.
                for (var i = 0; i < 300 && lib.Call("getDocs", "AST", item).Any(a => (string)a["id"] == gone); i++) Thread.Sleep(100);
                // After the wait, the asset of the deleted file must be gone, the new text "yak"
                // found, and both old words out of the index.
                Assert.DoesNotContain(lib.Call("getDocs", "AST", item), a => (string)a["id"] == gone);
                Assert.Single(SearchUntilFound(lib, "yak"));
                Assert.Empty(lib.Call("search", "walrus", false));
                Assert.Empty(lib.Call("search", "wombat", false));
            }
        }

        [Fact]
        public void UnknownFormatIsKeptWithoutIndex()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var png = Path.Combine(TestService.NewFolder("png"), "image.png");
                // A file of a format with no text extraction, written as raw bytes.
                File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52 });
                lib.Call("addAsset", item, png, "copy");
                // The file is still stored as an asset under its own name, and with no text to
                // read the item's language stays empty.
                Assert.Equal("image.png", (string)lib.Call("getDocs", "AST", item).Single()["name"]);
                Assert.Equal("", (string)lib.Call("getDocs", "I").Single()["lang"]);
            }
        }
    }
}
