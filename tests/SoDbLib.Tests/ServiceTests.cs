/*
 * Checks the service from outside: how it starts and exits, and how it answers UI clients over the
 * WebSocket. Tests use the shared service from TestService, and some kill or quit it so that a
 * later test starts a new one. The tests cover exit codes, the first event after connecting, and
 * creating, opening and closing libraries. They also cover the list of recent libraries, the
 * events sent on close and on reopening after a kill, binary framing, and the error codes for bad
 * calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoDbLib.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartWritesLogAndPortRecordAndAnswersPing()
        {
            TestService.Ensure();
            // Starting the service writes at least one log file under logs/sosvc in the work dir.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(TestService.WorkDir, "logs", "sosvc")));
            Assert.True(TestService.Ping(TestService.Port));
        }

        [Fact]
        public void StartWithoutWorkDirExitsWithMinusOne()
        {
            // No arguments, so the service gets no work dir.
            var p = TestService.Run();
            Assert.True(p.WaitForExit(30000));
            // The exit code can arrive as an unsigned byte, so -1 reads as 255. The sbyte cast
            // turns 255 back into -1, and 254 into -2, while a plain -1 stays -1.
            Assert.Equal(-1, (sbyte)p.ExitCode);
        }

        [Fact]
        public void SecondStartExitsWithMinusTwo()
        {
            TestService.Ensure();
            // A second instance on a work dir already in use must exit with -2, and the first
            // instance must keep answering.
            var p = TestService.Run(TestService.WorkDir);
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(-2, (sbyte)p.ExitCode);
            Assert.True(TestService.Ping(TestService.Port));
        }

        [Fact]
        public void ConnectSendsVersionFirst()
        {
            using (var client = new RpcClient())
            {
                var first = client.WaitEvent("Connected");
                // Assert.Same checks for the very same object, so Connected must be the first
                // message stored, not just any stored message.
                Assert.Same(first, client.Events[0]);
                Assert.False(string.IsNullOrEmpty((string)first["version"]));
            }
        }

        [Fact]
        public void QuitStopsTheService()
        {
            var process = TestService.Ensure();
            using (var client = new RpcClient())
            {
                // The service may exit before its reply goes out, so none is awaited.
                client.SendAsync(Encoding.UTF8.GetBytes("{\"id\":1,\"targetId\":null,\"method\":\"quit\",\"args\":[]}"), true).Wait();
                // quit ends the process, so the next Ensure starts a new service.
                Assert.True(process.WaitForExit(30000));
            }
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void CreateLibraryOnceOnly()
        {
            using (var client = new RpcClient())
            {
                var path = TestService.NewFolder("lib");
                // createLibrary answers with an empty string and writes a uuid file into the
                // folder.
                Assert.Equal("", (string)client.Call("createLibrary", null, path));
                Assert.True(File.Exists(Path.Combine(path, "uuid")));
                // A folder that already holds a library gives 500. A call without the path
                // argument gives 406.
                Assert.Equal(500, client.CallError("createLibrary", null, path));
                Assert.Equal(406, client.CallError("createLibrary", null));
            }
        }

        [Fact]
        public void OpenLibraryAndRecentLibraries()
        {
            using (var client = new RpcClient())
            {
                client.Call("clearRecentLibs", null);
                var uuid = TestService.CreateAndOpen(client, out var path);
                // Opening the same path again in the same service returns the same uuid, and the
                // recent list still has one entry.
                var opened = client.Call("openLibrary", null, path);
                Assert.Equal(uuid, (string)opened["uuid"]);
                Assert.Equal(uuid.Substring(0, 8), (string)opened["shortUuid"]);
                Assert.Equal(new[] { path }, client.Call("getRecentLibs", null).ToObject<string[]>());

                // 400 for a folder holding no library, 412 for a targetId naming no open library,
                // 404 for a method the service lacks.
                Assert.Equal(400, client.CallError("openLibrary", null, TestService.NewFolder("empty")));
                Assert.Equal(412, client.CallError("getDocs", "no-such-library", "I"));
                Assert.Equal(404, client.CallError("noSuchMethod", uuid));

                client.Call("clearRecentLibs", null);
                Assert.Empty(client.Call("getRecentLibs", null));
            }
        }

        [Fact]
        public void RecentLibrariesMostRecentFirst()
        {
            string a, b;
            using (var client = new RpcClient())
            {
                client.Call("clearRecentLibs", null);
                TestService.CreateAndOpen(client, out a);
                TestService.CreateAndOpen(client, out b);
                // Newest first: b was opened after a.
                Assert.Equal(new[] { b, a }, client.Call("getRecentLibs", null).ToObject<string[]>());
            }
            // A library is added again only when a new service opens it.
            TestService.Kill();
            using (var client = new RpcClient())
            {
                client.Call("openLibrary", null, a);
                Assert.Equal(new[] { a, b }, client.Call("getRecentLibs", null).ToObject<string[]>());
            }
        }

        [Fact]
        public void CloseLibraryStillInUseByAnotherClient()
        {
            using (var first = new RpcClient())
            using (var second = new RpcClient())
            {
                var uuid = TestService.CreateAndOpen(first, out var path);
                // The second client never opened the library, yet its close is refused while the
                // first client holds it.
                Assert.Equal("StillInUse", (string)second.Call("closeLibrary", uuid)["status"]);
                second.Call("openLibrary", null, path);
                Assert.Equal("StillInUse", (string)first.Call("closeLibrary", uuid)["status"]);
                // Counting the events now makes WaitEvent ignore any shutdown events from before
                // this close.
                var before = second.Events.Count;
                Assert.Equal("", (string)second.Call("closeLibrary", uuid));
                // The last holder's close returns an empty string and sends DbShuttingDown twice,
                // first with payload 0 and then with payload 1.
                var closing = second.WaitEvent("DbShuttingDown", e => (int)e["payload"] == 0, before);
                var closed = second.WaitEvent("DbShuttingDown", e => (int)e["payload"] == 1, before);
                Assert.Equal(uuid, (string)closing["targetId"]);
                Assert.True(second.Events.IndexOf(closing) < second.Events.IndexOf(closed));
                Assert.False(File.Exists(Path.Combine(path, ".open")));
            }
        }

        [Fact]
        public void ReopenAfterKillSendsNotSafeClose()
        {
            string path, uuid;
            using (var client = new RpcClient())
            {
                uuid = TestService.CreateAndOpen(client, out path);
                // The service is killed while the library is open, without any closeLibrary call.
                TestService.Kill();
            }
            using (var client = new RpcClient())
            {
                client.Call("openLibrary", null, path);
                Assert.Equal(uuid, (string)client.WaitEvent("DbNotSafeClose")["targetId"]);
                client.Call("closeLibrary", uuid);
            }
        }

        [Fact]
        public void BinaryFramesInPartsKeepTheConnection()
        {
            using (var client = new RpcClient())
            using (var leaving = new RpcClient())
            {
                // A part is a 4-byte message id in machine byte order, then the 4-byte value 3,
                // then a byte that is 1 when more parts follow and 0 for the last, then UTF-8
                // text. Part(1, true, "first ") is 4 + 4 + 1 + 6 = 15 bytes.
                byte[] Part(uint id, bool more, string payload) =>
                    BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(3u)).Concat(new[] { (byte)(more ? 1 : 0) })
                        .Concat(Encoding.UTF8.GetBytes(payload)).ToArray();
                client.SendAsync(Part(1, true, "first "), false).Wait();
                client.SendAsync(Part(1, false, "last"), false).Wait();
                // Message 2 is left unfinished, and its sender disconnects before the last part.
                leaving.SendAsync(Part(2, true, "never finished"), false).Wait();
                leaving.Dispose();
                // Two bytes, shorter than the nine-byte header of a part.
                client.SendAsync(new byte[] { 1, 2 }, false).Wait();
                // After all three frames the client must still get replies, and a new client must
                // still connect.
                Assert.IsType<JArray>(client.Call("getRecentLibs", null));
                using (var other = new RpcClient())
                {
                    Assert.NotNull(other.Call("getRecentLibs", null));
                }
            }
        }

        [Fact]
        public void ArgumentConversionAndErrorCodes()
        {
            using (var client = new RpcClient())
            {
                var uuid = TestService.CreateAndOpen(client, out _);
                // 406 for one argument too many, for a string where an object is expected, and for
                // a number where a string is expected.
                Assert.Equal(406, client.CallError("getDocs", uuid, "I", "item", "extra"));
                Assert.Equal(406, client.CallError("updateDoc", uuid, "id", "not an object"));
                Assert.Equal(406, client.CallError("getDocs", uuid, 5));
                // The empty object is accepted as an argument, but the add itself fails with 500.
                Assert.Equal(500, client.CallError("addDoc", uuid, "I", new JObject()));
                Assert.Empty(client.Call("getDocs", uuid, "T"));
                client.Call("closeLibrary", uuid);
            }
        }
    }
}
