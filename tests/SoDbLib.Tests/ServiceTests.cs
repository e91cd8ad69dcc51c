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
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(TestService.WorkDir, "logs", "sosvc")));
            Assert.True(TestService.Ping(TestService.Port));
        }

        [Fact]
        public void ConnectSendsVersionFirst()
        {
            using (var client = new RpcClient())
            {
                var first = client.WaitEvent("Connected");
                Assert.Same(first, client.Events[0]);
                Assert.False(string.IsNullOrEmpty((string)first["version"]));
            }
        }
    }
}
