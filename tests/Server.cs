using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Valrator.CountTime.Lib;
using Valrator.CountTime.Lib.Messages;
using Valrator.CountTime.Service;
using Xunit;

namespace CountTimeService.Tests
{
    // Servers share port 7901 and the data folder.
    [CollectionDefinition("Server", DisableParallelization = true)]
    public class ServerCollection
    {
    }

    // Calls OnStart and OnStop as the service host does.
    class TestService : TimeControlService
    {
        public void Start() { OnStart(new string[0]); }
        public void Stop() { OnStop(); }
    }

    static class Server
    {
        public static readonly string DataFile = Path.Combine(Utils.GetAppFolderPath(), "data.dat");
        public static readonly string LogFile = Path.Combine(Utils.GetAppFolderPath(), "log.txt");

        public static void Clean()
        {
            // File.Delete ignores a missing file, so Clean also works on a first run.
            File.Delete(DataFile);
            File.Delete(LogFile);
        }

        // Waits for the listener, which starts on its own thread.
        public static TestService StartService()
        {
            TestService service = new TestService();
            service.Start();
            Ask(new RequestVersion());
            return service;
        }

        public static TimeControlServer StartServer()
        {
            TimeControlServer server = new TimeControlServer();
            Ask(new RequestVersion());
            return server;
        }

        public static BaseMessage Ask(BaseMessage request)
        {
            // While the listener is not up, connecting throws SocketException. Attempts 0 to 49
            // are caught and followed by a 100 ms sleep, about 5 seconds in all; the 51st failure
            // escapes. Other exceptions, such as a failed Read, are never retried.
            for (int i = 0; ; i++)
            {
                try
                {
                    // The server answers one message per connection, so every Ask opens its own.
                    using (TcpClient client = new TcpClient("127.0.0.1", 7901))
                    {
                        request.Write(client.GetStream());
                        return BaseMessage.Read(client.GetStream());
                    }
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static Data LoadData()
        {
            return Data.Load(File.OpenRead(DataFile), true);
        }

        public static List<UserSession> Sessions(string userName)
        {
            // Gives all sessions of the user, from DateTime.MinValue to MaxValue.
            return LoadData().GetUserInfo(userName, false).GetSessions(DateTime.MinValue, DateTime.MaxValue);
        }
    }
}
