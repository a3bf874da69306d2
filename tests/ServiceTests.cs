/*
 * Service tests that run the service the way a host does, through TestService's Start and Stop.
 * They raise SENS logon events and WMI power events through the stubs' Raise methods and then
 * check the saved data file, the log and the listener. The stubs call handlers synchronously, and
 * the tests read the data file right after raising events, counting on the service to have saved
 * by then. There is no Dispose, so each test stops its service in a finally block to free port
 * 7901.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Threading;
using SENSLib;
using Valrator.CountTime.Lib.Messages;
using Valrator.CountTime.Service;
using Xunit;

namespace CountTimeService.Tests
{
    [Collection("Server")]
    public class ServiceTests
    {
        public ServiceTests()
        {
            // Every test starts without a data file or log.
            Server.Clean();
        }

        [Fact]
        public void StartLogsAndAnswers()
        {
            TestService service = Server.StartService();
            try
            {
                Assert.IsType<ResponseUserList>(Server.Ask(new RequestUserList()));
                Assert.Contains("Server starting", File.ReadAllText(Server.LogFile));
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.2", 7901));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void StopEndsListenerSavesDataAndLogs()
        {
            TestService service = Server.StartService();
            service.Stop();
            // These events come after Stop; the empty user list proves the handlers were unhooked.
            SensLogon.RaiseDisplayLock("zoe");
            SensLogon.RaiseDisplayUnlock("zoe");

            Assert.Empty(Server.LoadData().GetUsers());
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7901));
            Assert.True(File.Exists(Server.DataFile));
            // Stop's log line must be the last one written.
            Assert.EndsWith("Server stopped", File.ReadAllText(Server.LogFile).TrimEnd());
        }

        [Fact]
        public void SensEventsOpenAndCloseSessions()
        {
            TestService service = Server.StartService();
            try
            {
                SensLogon.RaiseLogon(@"DOMAIN\alice");
                SensLogon.RaiseDisplayLock(@"DOMAIN\alice");
                SensLogon.RaiseDisplayUnlock(@"DOMAIN\alice");
                SensLogon.RaiseStartScreenSaver(@"DOMAIN\alice");
                SensLogon.RaiseStopScreenSaver(@"DOMAIN\alice");
                SensLogon.RaiseLogoff(@"DOMAIN\alice");

                // Names are stored without the domain part.
                Assert.Equal(new[] { "alice" }, Server.LoadData().GetUsers());
                List<UserSession> sessions = Server.Sessions("alice");
                // Logon opens session 1, and Lock closes it. Unlock opens session 2 with reason
                // Lock, which the screen saver closes. The screen saver's end opens session 3, and
                // Logoff closes it, giving three sessions.
                Assert.Equal(3, sessions.Count);
                Assert.Equal(new[] { LogReason.Logon, LogReason.Lock, LogReason.ScreenSaver }, sessions.ConvertAll(s => s.LogonReason).ToArray());
                Assert.Equal(new[] { LogReason.Lock, LogReason.ScreenSaver, LogReason.Logon }, sessions.ConvertAll(s => s.LogoffReason).ToArray());
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void PowerEventsCloseSessionsAndResetStartTime()
        {
            TestService service = Server.StartService();
            try
            {
                SensLogon.RaiseLogon("bob");
                RaisePowerEvent(4);
                // The test expects power event type 4 to close bob's open session with reason
                // Sleep.
                Assert.Equal(LogReason.Sleep, Server.Sessions("bob")[0].LogoffReason);

                DateTime beforeResume = DateTime.Now;
                // The pause keeps the resume time strictly later than beforeResume despite clock
                // resolution.
                Thread.Sleep(20);
                RaisePowerEvent(7);
                SensLogon.RaiseLogoff("bob");
                List<UserSession> sessions = Server.Sessions("bob");
                Assert.Equal(2, sessions.Count);
                // The second session must come from event 7, not from the later logoff.
                Assert.True(sessions[1].LogonTime > beforeResume);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void DataIsReadBackAfterRestart()
        {
            TestService service = Server.StartService();
            SensLogon.RaiseLogon("dave");
            // Stop saves the data; the restarted service must read dave back from the file.
            service.Stop();

            service = Server.StartService();
            try
            {
                Assert.Equal(new[] { "dave" }, ((ResponseUserList)Server.Ask(new RequestUserList())).Users);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void LogoffsWithNoOpenSessionBeginAtServiceStart()
        {
            TestService service = Server.StartService();
            try
            {
                // With no open session, the test expects each logoff to record a session from
                // service start, with reason Unknown. The second logoff, also with none open, gets
                // the same start.
                SensLogon.RaiseLogoff("erin");
                SensLogon.RaiseLogoff("erin");

                List<UserSession> sessions = Server.Sessions("erin");
                Assert.Equal(2, sessions.Count);
                Assert.Equal(LogReason.Unknown, sessions[0].LogonReason);
                Assert.Equal(sessions[0].LogonTime, sessions[1].LogonTime);
                Assert.True(sessions[1].LogoffTime >= sessions[0].LogoffTime);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void LoggedTimeIsClippedToTheRange()
        {
            DateTime day = new DateTime(2026, 1, 5);
            UserInfo user = new UserInfo("frank");
            user.Logon(LogReason.Logon, day.AddHours(10)).Logoff(day.AddHours(12), LogReason.Logon);
            user.Logon(LogReason.Logon, day.AddHours(13)).Logoff(day.AddHours(14), LogReason.Logon);
            user.Logon(LogReason.Logon, day.AddHours(15)).Logoff(day.AddHours(16), LogReason.Logon);

            // The sessions run 10–12, 13–14 and 15–16, and the range is 11 to 13.5. The first
            // session gives 1 hour (11–12), the second gives 0.5 hour (13–13.5) and the third lies
            // outside, so the total is 1.5 hours.
            Assert.Equal(TimeSpan.FromHours(1.5), user.GetLoggedTime(day.AddHours(11), day.AddHours(13.5)));
        }

        [Fact]
        public void LoadRefusesANewerVersion()
        {
            MemoryStream stream = new MemoryStream();
            // Only a uint 3 is written as the first four bytes. Assert.Throws requires the exact
            // type Exception, not a subclass.
            new BinaryWriter(stream).Write(3u);
            stream.Position = 0;

            Assert.Throws<Exception>(() => Data.Load(stream, true));
        }

        static void RaisePowerEvent(ushort eventType)
        {
            // The stub hands the event to every started watcher of this class, with EventType as a
            // ushort property.
            ManagementEventWatcher.Raise("Win32_PowerManagementEvent", new Dictionary<string, object> { { "EventType", eventType } });
        }
    }
}
