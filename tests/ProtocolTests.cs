/*
 * Protocol tests that run end to end over TCP. Each test gets a fresh TimeControlServer over a
 * cleaned data folder and drives it through direct Logon calls and Server.Ask. The tests then
 * check the exact answer types and values. The Server collection keeps these tests apart from
 * ServiceTests, since both bind port 7901. Dispose shuts the server down so the next test can bind
 * again.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Valrator.CountTime.Lib.Messages;
using Valrator.CountTime.Service;
using Xunit;

namespace CountTimeService.Tests
{
    [Collection("Server")]
    public class ProtocolTests : IDisposable
    {
        private readonly TimeControlServer _server;

        public ProtocolTests()
        {
            Server.Clean();
            // StartServer returns only after the server has answered, so the first Ask of a test
            // does not race the listener.
            _server = Server.StartServer();
        }

        public void Dispose()
        {
            _server.Shutdown();
        }

        [Fact]
        public void UserListHasEveryUser()
        {
            _server.Logon("ann", LogReason.Logon);
            _server.Logon(@"DOMAIN\ben", LogReason.Logon);

            // The test expects domain prefixes to be dropped and names listed in logon order.
            Assert.Equal(new[] { "ann", "ben" }, ((ResponseUserList)Server.Ask(new RequestUserList())).Users);
        }

        [Fact]
        public void LoggedTimeOfAUserWithinTheRange()
        {
            DateTime start = DateTime.Now;
            _server.Logon("carl", LogReason.Logon);

            ResponseUserLoggedTime response = (ResponseUserLoggedTime)Server.Ask(new RequestUserLoggedTime(@"DOMAIN\carl", start.AddHours(-1), start.AddHours(1), "row 3"));
            Assert.Equal("carl", response.UserName);
            // The session is still open, so its time must be at least one tick and at most the
            // time elapsed since start.
            Assert.InRange(response.LoggedTime, TimeSpan.FromTicks(1), DateTime.Now - start);
            Assert.Equal("row 3", response.Tag);

            BaseMessage unknown = Server.Ask(new RequestUserLoggedTime("nobody", start.AddHours(-1), start.AddHours(1), "row 4"));
            // An unknown user gets the plain ResponseMessage, so the test compares exact types
            // rather than casting.
            Assert.Equal(typeof(ResponseMessage), unknown.GetType());
        }

        [Fact]
        public void VersionHasNoEmailWhileNotRegistered()
        {
            ResponseVersion response = (ResponseVersion)Server.Ask(new RequestVersion());

            Assert.Equal("1.1", response.Version);
            Assert.Equal("", response.Email);
        }

        [Fact]
        public void LogonCommandLogsTheUserOn()
        {
            // The plain answer acknowledges the command, and a positive logged time afterwards
            // shows the session was opened.
            Assert.Equal(typeof(ResponseMessage), Server.Ask(new LogonCommand(@"DOMAIN\dora")).GetType());

            ResponseUserLoggedTime response = (ResponseUserLoggedTime)Server.Ask(new RequestUserLoggedTime("dora", DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), ""));
            Assert.True(response.LoggedTime > TimeSpan.Zero);
        }

        [Fact]
        public void RegisterStoresEmailAndKeyButRefusesTheKey()
        {
            Assert.False(((ResponseRegister)Server.Ask(new RequestRegister("me@example.com", "ABCD-1234"))).Valid);
            // The refused key leaves the version answer without an email.
            Assert.Equal("", ((ResponseVersion)Server.Ask(new RequestVersion())).Email);

            // The data file is read after this logon, and the test expects it to hold the refused
            // email and key.
            _server.Logon("eve", LogReason.Logon);
            Data data = Server.LoadData();
            Assert.Equal("me@example.com", data.RegEmail);
            Assert.Equal("ABCD-1234", data.RegKey);
        }

        [Fact]
        public void OtherMessagesGetThePlainAnswerAndUnreadableOnesNone()
        {
            // A response sent as a request still gets the plain answer.
            Assert.Equal(typeof(ResponseMessage), Server.Ask(new ResponseVersion("1.1", "")).GetType());

            using (TcpClient client = new TcpClient("127.0.0.1", 7901))
            {
                // BinaryReader takes the byte 'h' (104) as the string length, but only 4 bytes
                // follow. The server's read therefore hits end of stream, and it closes without
                // answering, so Read returns 0.
                client.GetStream().Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                // Ending the send side lets the server see end of stream instead of waiting for
                // 104 bytes.
                client.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));
            }

            // The server keeps serving after a bad connection.
            Assert.IsType<ResponseVersion>(Server.Ask(new RequestVersion()));
        }
    }
}
