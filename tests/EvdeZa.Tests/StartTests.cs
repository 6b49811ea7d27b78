/*
 * Checks what the program's start sets up (a certificate and both WebSocket endpoints) and that
 * Login stores the base URL in config.json.
 */
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace EvdeZa.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture _fixture;

        public StartTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Start_ServesBothPortsWithTheDownloadedCertificate()
        {
            // With the temp path at /tmp, this lies in the fixture's WorkDir, which is emptied
            // before the program starts, so the file was written during this run.
            Assert.True(File.Exists("/tmp/EvdeZa.Tests/Cert/ldycert.pfx"));
            using (var page = _fixture.OpenPage(secure: true))
            {
                Assert.Equal("true", page.Send("NeedUpdate", new { ToVersion = "99.0" }));
            }
            // Like the plain one, the secure service listens on loopback only.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.2", ProgramFixture.HttpPort + 1));
            using (var page = _fixture.OpenPage())
            {
                Assert.Equal("false", page.Send("NeedUpdate", new { ToVersion = "0.9" }));
            }
        }

        [Fact]
        public void Login_RepliesSuccess_AndStoresTheBaseUrl()
        {
            using (var page = _fixture.OpenPage())
            {
                page.Login();
                // This is the same config.json in the current directory that the fixture wrote
                // before the program started.
                Assert.Contains(ProgramFixture.BaseUrl, File.ReadAllText("config.json"));
            }
        }
    }
}
