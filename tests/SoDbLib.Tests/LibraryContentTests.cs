/*
 * Tests items, notes, groups, tags, user preferences and backup versions of a library, all through
 * RPC calls by method name. Doc fetches one document of a type by id from getDocs, and Rule builds
 * the JSON string that smart groups and queryItems take. Smart-group tests wait for
 * DbSmartGroupUpdated events filtered by group id, starting from an event count taken before each
 * change so that earlier events are skipped. Tests that need a different service process call
 * TestService.Kill first; the backup tests poll getVersions until the version made at open
 * appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoDbLib.Tests
{
    public class LibraryContentTests
    {
        /// <summary>
        /// Returns null when no document has the id; SingleOrDefault throws if two do. itemId
        /// narrows getDocs to one item's documents, as for notes.
        /// </summary>
        private static JObject Doc(OpenLibrary lib, string type, string id, string itemId = null)
        {
            var docs = itemId == null ? lib.Call("getDocs", type) : lib.Call("getDocs", type, itemId);
            return docs.Cast<JObject>().SingleOrDefault(d => (string)d["id"] == id);
        }

        /// <summary>
        /// Example: Rule("ALL", new { name = "title", op = "opStrContains", value = "neural" })
        /// gives {"cond":"ALL","ruleset":[{"name":"title","op":"opStrContains","value":"neural"}]}.
        /// A rule object may itself hold cond and ruleset to form a subgroup.
        /// </summary>
        private static string Rule(string cond, params object[] rules)
        {
            return JsonConvert.SerializeObject(new { cond, ruleset = rules });
        }

        [Fact]
        public void AddItemIsCleansedToItsDoctype()
        {
            using (var lib = new OpenLibrary())
            {
                // nokey is not a field of any doctype and must be dropped. date "2019" must become
                // date_, the timestamp of 1 January 2019, while fields of "jour" that were not
                // given get defaults: an empty jrnl, rating 0, no tags and zero asset and note
                // counts.
                var id = lib.AddItem(new { doctype = "jour", title = "Deep nets", date = "2019", nokey = "x" });
                var item = Doc(lib, "I", id);
                Assert.Equal("Deep nets", (string)item["title"]);
                Assert.Null(item["nokey"]);
                Assert.Null(item["_t"]);
                Assert.Equal(new DateTime(2019, 1, 1).UtcTimestamp(), (long)item["date_"]);
                Assert.Equal("", (string)item["jrnl"]);
                Assert.Equal(0, (int)item["rating"]);
                Assert.Empty(item["tags"]);
                Assert.Null(item["duration"]);
                Assert.Equal(0, (int)item["c_asset"]);
                Assert.Equal(0, (int)item["c_note"]);
            }
        }

        [Fact]
        public void DurationIsReadAlikeInACommaCulture()
        {
            // The service is killed before LC_ALL is set to a locale whose decimal separator is a
            // comma, and killed again in finally after the variable is cleared, so the German
            // locale applies only to this test's library.
            TestService.Kill();
            Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
            try
            {
                using (var lib = new OpenLibrary())
                {
                    var id = lib.AddItem(new { doctype = "film", title = "Reel", duration = "1:30.5" });
                    // "1:30.5" is minutes and seconds: 1 × 60 + 30.5 = 90.5. It must parse the
                    // same way with a comma locale.
                    Assert.Equal(90.5, (double)Doc(lib, "I", id)["duration"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("LC_ALL", null);
                TestService.Kill();
            }
        }

        [Fact]
        public void UpdateDoctypeTellsWhetherFilledFieldsWereDropped()
        {
            using (var lib = new OpenLibrary())
            {
                var filled = lib.AddItem(new { doctype = "jour", title = "A", jrnl = "Nature" });
                var empty = lib.AddItem(new { doctype = "jour", title = "B" });
                // updateDoc returns true when the doctype change drops a field that held a value
                // (jrnl "Nature", which gnrc lacks) and false when the dropped fields were empty.
                // The dropped field is then absent.
                Assert.True((bool)lib.Call("updateDoc", filled, new JObject { ["doctype"] = "gnrc" }));
                Assert.False((bool)lib.Call("updateDoc", empty, new JObject { ["doctype"] = "gnrc" }));
                Assert.Null(Doc(lib, "I", filled)["jrnl"]);
            }
        }

        [Fact]
        public void DeleteItemTakesItsNotes()
        {
            using (var lib = new OpenLibrary())
            {
                var id = lib.AddItem(new { doctype = "gnrc", title = "Gone" });
                lib.Call("addDoc", "N", new JObject { ["item"] = id, ["md"] = "a note" });
                lib.Call("deleteDocs", new JArray(id));
                Assert.Null(Doc(lib, "I", id));
                // Notes of a deleted item must go with it.
                Assert.Empty(lib.Call("getDocs", "N", id));
            }
        }

        [Fact]
        public void GroupsHangUnderTheRoot()
        {
            using (var lib = new OpenLibrary())
            {
                // The root group has id "-1" and no parent. A new group put under it gets "-1" as
                // parent and rule = false, since it has no rule.
                var root = Doc(lib, "G", "-1");
                Assert.True(string.IsNullOrEmpty((string)root["parent"]));
                var id = (string)lib.Call("addDoc", "G", new JObject { ["name"] = "Reading", ["parent"] = "-1" });
                var group = Doc(lib, "G", id);
                Assert.Equal("-1", (string)group["parent"]);
                Assert.False((bool)group["rule"]);
            }
        }

        [Fact]
        public void SmartGroupFollowsItsRule()
        {
            using (var lib = new OpenLibrary())
            {
                var rule = Rule("ALL", new { name = "title", op = "opStrContains", value = "neural" });
                var groupId = (string)lib.Call("addDoc", "G", new JObject { ["name"] = "Smart", ["rule"] = rule });
                Func<JObject, bool> ofGroup = e => (string)e["payload"]["groupId"] == groupId;
                // A smart group reports its items once as soon as it is made, here none.
                Assert.Empty(lib.Client.WaitEvent("DbSmartGroupUpdated", ofGroup)["payload"]["items"]);

                var count = lib.Client.Events.Count;
                var itemId = lib.AddItem(new { doctype = "gnrc", title = "Neural networks" });
                var updated = lib.Client.WaitEvent("DbSmartGroupUpdated", ofGroup, count);
                Assert.Equal(new[] { itemId }, updated["payload"]["items"].ToObject<string[]>());
                Assert.True((bool)Doc(lib, "G", groupId)["rule"]);
                // queryItems with the same rule string must give the same items as the group's
                // event.
                Assert.Equal(new[] { itemId }, lib.Call("queryItems", rule).ToObject<string[]>());

                count = lib.Client.Events.Count;
                lib.Call("updateDoc", groupId, new JObject { ["rule"] = Rule("ALL", new { name = "title", op = "opStrContains", value = "graph" }) });
                // Changing the rule makes the group report again, now with no match for "graph".
                Assert.Empty(lib.Client.WaitEvent("DbSmartGroupUpdated", ofGroup, count)["payload"]["items"]);
                lib.Call("deleteDocs", new JArray(groupId));
                // Live groups are refreshed in the order they were made: once a later one reports
                // the new item, the deleted one would have.
                var later = (string)lib.Call("addDoc", "G", new JObject { ["name"] = "Later", ["rule"] = Rule("ALL", new { name = "title", op = "opStrContains", value = "graph" }) });
                count = lib.Client.Events.Count;
                lib.AddItem(new { doctype = "gnrc", title = "Graph neural networks" });
                lib.Client.WaitEvent("DbSmartGroupUpdated", e => (string)e["payload"]["groupId"] == later && e["payload"]["items"].Any(), count);
                // Once the later group has reported the new item, no event for the deleted group
                // may follow the count taken before the item was added.
                Assert.DoesNotContain(lib.Client.Events.Skip(count), e => (string)e["event"] == "DbSmartGroupUpdated" && ofGroup(e));
            }
        }

        [Fact]
        public void SmartGroupFollowsNotesAndItemsAfterANoteChange()
        {
            using (var lib = new OpenLibrary())
            {
                // ANY: an item matches through a note containing "bleaching" or a title containing
                // "lagoon".
                var rule = Rule("ANY", new { name = "notes", op = "opNteContainsOne", value = "bleaching" }, new { name = "title", op = "opStrContains", value = "lagoon" });
                var groupId = (string)lib.Call("addDoc", "G", new JObject { ["name"] = "Smart", ["rule"] = rule });
                var reef = lib.AddItem(new { doctype = "gnrc", title = "Reef" });
                // Takes the event count, applies the change, waits for this group's next event and
                // returns its item ids sorted, so the order in the payload does not matter.
                string[] Next(Action change)
                {
                    var count = lib.Client.Events.Count;
                    change();
                    return lib.Client.WaitEvent("DbSmartGroupUpdated", e => (string)e["payload"]["groupId"] == groupId, count)["payload"]["items"]
                        .ToObject<string[]>().OrderBy(x => x).ToArray();
                }
                Assert.Equal(new[] { reef }, Next(() => lib.Call("addDoc", "N", new JObject { ["item"] = reef, ["md"] = "Observed bleaching near the reef" })));
                string lagoon = null;
                // After an item change the reef item must still be listed, so a match through
                // notes is kept when items change.
                var items = Next(() => lagoon = lib.AddItem(new { doctype = "gnrc", title = "Blue Lagoon" }));
                Assert.Equal(new[] { reef, lagoon }.OrderBy(x => x), items);
            }
        }

        [Fact]
        public void OpeningALibraryAnnouncesItsSmartGroups()
        {
            string path, item, groupId;
            using (var lib = new OpenLibrary())
            {
                path = lib.Path;
                item = lib.AddItem(new { doctype = "gnrc", title = "Neural networks" });
                groupId = (string)lib.Call("addDoc", "G", new JObject { ["name"] = "Smart", ["rule"] = Rule("ALL", new { name = "title", op = "opStrContains", value = "neural" }) });
            }
            // The first library is closed and the service killed, so the check below runs against
            // a new service opened on the same path.
            TestService.Kill();
            using (var client = new RpcClient())
            {
                var uuid = (string)client.Call("openLibrary", null, path)["uuid"];
                // Opening alone, with no further change, must announce the stored smart group with
                // its matching item.
                var announced = client.WaitEvent("DbSmartGroupUpdated", e => (string)e["payload"]["groupId"] == groupId);
                Assert.Equal(new[] { item }, announced["payload"]["items"].ToObject<string[]>());
                client.Call("closeLibrary", uuid);
            }
        }

        [Fact]
        public void RuleOperators()
        {
            using (var lib = new OpenLibrary())
            {
                // Three items span the operators: a is a film with marked, openat 5, rating 4,
                // duration 90 s and tags ML and Vision; b is a journal dated today with rating 1,
                // tag ml and one note; c has an empty title, the date 2010 and nothing else. An
                // asset named alpha-paper.bin is linked to a.
                var a = lib.AddItem(new { doctype = "film", title = "Alpha Study", date = "2015", marked = true, openat = 5, rating = 4, duration = "1:30", tags = new[] { "ML", "Vision" } });
                var b = lib.AddItem(new { doctype = "jour", title = "Beta report", date = DateTime.Today.ToString("yyyy-MM-dd"), rating = 1, tags = new[] { "ml" } });
                var c = lib.AddItem(new { doctype = "jour", title = "", date = "2010" });
                lib.Call("addDoc", "N", new JObject { ["item"] = b, ["md"] = "Results on ImageNet" });
                var assetFile = System.IO.Path.Combine(TestService.NewFolder("rule"), "alpha-paper.bin");
                System.IO.File.WriteAllBytes(assetFile, new byte[] { 0, 1, 2 });
                lib.Call("addAsset", a, assetFile, "link");

                // Results are sorted into the order a, b, c before comparing, and on failure the
                // rule JSON is the message.
                void Check(string[] expected, string cond, params object[] rules)
                {
                    var found = lib.Call("queryItems", Rule(cond, rules)).ToObject<string[]>();
                    Assert.True(expected.SequenceEqual(found.OrderBy(x => x == a ? 0 : x == b ? 1 : 2)), Rule(cond, rules));
                }
                object R(string name, string op, object value = null) => new { name, op, value };

                Check(new[] { c }, "ALL", R("title", "opStrIsEmpty"));
                Check(new[] { a, b }, "ALL", R("title", "opStrIsEmptyNot"));
                // "BETA" matches "Beta report" and "alpha study" matches "Alpha Study", so string
                // operators are expected to ignore case.
                Check(new[] { b }, "ALL", R("title", "opStrStarts", "BETA"));
                Check(new[] { a, c }, "ALL", R("title", "opStrContainsNot", "report"));
                Check(new[] { a }, "ALL", R("title", "opStrIs", "alpha study"));
                Check(new[] { b }, "ALL", R("date", "opDateAfter", "2018"));
                Check(new[] { a, c }, "ALL", R("date", "opDateBefore", "2018"));
                Check(new[] { b }, "ALL", R("date", "opDateToday"));
                Check(new[] { a }, "ALL", R("marked", "opBoolYes"));
                Check(new[] { b, c }, "ALL", R("marked", "opBoolNo"));
                // openat 5 counts as yes, and a missing openat counts as no.
                Check(new[] { a }, "ALL", R("openat", "opBoolYes"));
                Check(new[] { b, c }, "ALL", R("openat", "opBoolNo"));
                Check(new[] { b, c }, "ALL", R("doctype", "opListIs", "jour"));
                Check(new[] { a }, "ALL", R("rating", "opNumGreater", "2"));
                Check(new[] { b, c }, "ALL", R("rating", "opNumIsNot", "4"));
                // "1:40" is 100 s, so a's 90 s is less and it alone matches.
                Check(new[] { a }, "ALL", R("duration", "opNumLess", "1:40"));
                // a's tag "ML" and b's tag "ml" both match "ml".
                Check(new[] { a, b }, "ALL", R("tags", "opArrContains", "ml"));
                Check(new[] { c }, "ALL", R("tags", "opArrEmpty"));
                Check(new[] { a }, "ALL", R("tags", "opArrCountGreater", "1"));
                Check(new[] { b }, "ALL", R("notes", "opNteContainsOne", "imagenet"));
                Check(new[] { a, c }, "ALL", R("notes", "opNteContainsOneNot", "imagenet"));
                // The only note, "Results on ImageNet", contains "imagenet" but does not start
                // with it, so nothing matches.
                Check(new string[0], "ALL", R("notes", "opNteContainsOneStartsWith", "imagenet"));
                Check(new[] { a, c }, "ALL", R("notes", "opNteEmpty"));
                // A count below 1 means no notes, which holds for a and c.
                Check(new[] { a, c }, "ALL", R("notes", "opNteCountLess", "1"));
                Check(new string[0], "ALL", R("notes", "opNteCountGreater", "1"));
                // "PAPER" matches the asset name alpha-paper.bin regardless of case.
                Check(new[] { a }, "ALL", R("assets", "opAstContainsOne", "PAPER"));
                Check(new[] { a }, "ALL", R("assets", "opAstContainsOneStartsWith", "alpha"));

                // ALL needs both: a has tag ML but its date, 2015, is not after 2018, so only b is
                // left.
                Check(new[] { b }, "ALL", R("tags", "opArrContains", "ml"), R("date", "opDateAfter", "2018"));
                Check(new[] { a, b }, "ANY", R("marked", "opBoolYes"), R("date", "opDateAfter", "2018"));
                // The nested ALL group matches a, which is marked with rating 4, and the empty
                // title matches c. ANY joins them and leaves out b.
                Check(new[] { a, c }, "ANY", R("title", "opStrIsEmpty"),
                    new { cond = "ALL", ruleset = new[] { R("marked", "opBoolYes"), R("rating", "opNumIs", "4") } });
            }
        }

        [Fact]
        public void TagsAndUsage()
        {
            using (var lib = new OpenLibrary())
            {
                var tag = (string)lib.Call("addDoc", "T", new JObject { ["name"] = "ml", ["color"] = "#f00" });
                Assert.Equal("#f00", (string)Doc(lib, "T", tag)["color"]);
                var group = (string)lib.Call("addDoc", "G", new JObject { ["name"] = "Reading", ["parent"] = "-1" });
                var item = lib.AddItem(new { doctype = "gnrc", title = "x", tags = new[] { tag }, group });
                lib.AddItem(new { doctype = "gnrc", title = "y", tags = new[] { tag } });
                // getUsage maps each tag id and group id to its number of items: the tag is on two
                // items, the group holds one.
                var usage = lib.Call("getUsage");
                Assert.Equal(2, (int)usage["tags"][tag]);
                Assert.Equal(1, (int)usage["groups"][group]);
                lib.Call("updateDoc", item, new JObject { ["tags"] = new JArray() });
                // Clearing one item's tags lowers the tag's count to 1.
                Assert.Equal(1, (int)lib.Call("getUsage")["tags"][tag]);
            }
        }

        [Fact]
        public void NotesOfAnItem()
        {
            using (var lib = new OpenLibrary())
            {
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var note = (string)lib.Call("addDoc", "N", new JObject { ["item"] = item, ["md"] = "first", ["html"] = "<p>first</p>" });
                Assert.Equal("first", (string)Doc(lib, "N", note, item)["md"]);
                lib.Call("updateDoc", note, new JObject { ["md"] = "second" });
                Assert.Equal("second", (string)Doc(lib, "N", note, item)["md"]);
                // The item's c_note must count its one note.
                Assert.Equal(1, (int)Doc(lib, "I", item)["c_note"]);
            }
        }

        [Fact]
        public void UserPreferenceIsKeptOnClose()
        {
            using (var client = new RpcClient())
            {
                var uuid = TestService.CreateAndOpen(client, out var path);
                // The second argument of closeLibrary is the user preference.
                client.Call("closeLibrary", uuid, "{\"sort\":\"title\"}");
                client.Call("openLibrary", null, path);
                // The uuid from the first open is used after reopening, so a library is expected
                // to keep its uuid across opens.
                Assert.Equal("{\"sort\":\"title\"}", (string)client.Call("getUserPreference", uuid));
                client.Call("closeLibrary", uuid);
            }
        }

        /// <summary>
        /// Polls getVersions up to 300 times, 100 ms apart, until a backup exists, then requires
        /// exactly one and returns it as a long, which the tests use as the version key.
        /// </summary>
        private static long WaitForBackup(OpenLibrary lib)
        {
            var versions = lib.Call("getVersions");
            for (var i = 0; i < 300 && !versions.Any(); i++)
            {
                Thread.Sleep(100);
                versions = lib.Call("getVersions");
            }
            return (long)versions.Single();
        }

        [Fact]
        public void RestoreVersionBringsBackEarlierContent()
        {
            using (var lib = new OpenLibrary())
            {
                // The backup made at open precedes the item added next, so restoring it must leave
                // no items.
                var ctime = WaitForBackup(lib);
                lib.AddItem(new { doctype = "gnrc", title = "later" });
                var count = lib.Client.Events.Count;
                lib.Call("restoreVersion", ctime);
                Assert.Equal(ctime, (long)lib.Client.WaitEvent("DbRestored", null, count)["payload"]);
                // Restoring must neither add a version nor remove the one restored.
                Assert.Equal(new[] { ctime }, lib.Call("getVersions").ToObject<long[]>());
                Assert.Empty(lib.Call("getDocs", "I"));
            }
        }

        [Fact]
        public void RestoreVersionBringsBackTheIndexOfItsNotes()
        {
            using (var lib = new OpenLibrary())
            {
                var ctime = WaitForBackup(lib);
                var item = lib.AddItem(new { doctype = "gnrc", title = "x" });
                var kept = (string)lib.Call("addDoc", "N", new JObject { ["item"] = item, ["md"] = "coral spawning" });
                // The coral note must be found before the copy below, so the note is stored when
                // the files are copied.
                Assert.Single(AssetTests.SearchUntilFound(lib, "coral"));
                // The backup made at open gives way to one that holds the note, as the next day's would.
                var current = Path.Combine(lib.Path, "db.cblite2");
                foreach (var file in Directory.GetFiles(current))
                {
                    // The backup is expected at versions/<ctime>/db.cblite2; overwrite = true
                    // replaces each file of the same name.
                    File.Copy(file, Path.Combine(lib.Path, "versions", ctime.ToString(), "db.cblite2", Path.GetFileName(file)), true);
                }
                lib.Call("deleteDocs", new JArray(kept));
                lib.Call("addDoc", "N", new JObject { ["item"] = item, ["md"] = "hydrothermal vents everywhere" });
                Assert.Single(AssetTests.SearchUntilFound(lib, "hydrothermal"));

                lib.Call("restoreVersion", ctime);
                Assert.Empty(lib.Call("search", "hydrothermal", false));
                // After the restore, the deleted coral note must be searchable again under its old
                // id and the later note must be gone, so the index is expected to follow the
                // restored notes.
                Assert.Equal(kept, (string)AssetTests.SearchUntilFound(lib, "coral").Single()["id"]);
            }
        }
    }
}
