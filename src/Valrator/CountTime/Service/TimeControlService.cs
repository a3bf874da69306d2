/*
 * Runs as the CountTime Windows service and turns the SensLogon session events into Logon and
 * Logoff calls on a TimeControlServer. Static handlers are subscribed in OnStart and reach the
 * running instance through a static reference set by the constructor. Screen saver start, display
 * lock and logoff become Logoff calls, and their opposites become Logon calls, each tagged with a
 * reason.
 */
using System;
using System.ServiceProcess;
using SENSLib;
using Valrator.CountTime.Lib;
using System.Security.Permissions;

namespace Valrator.CountTime.Service
{
    public class TimeControlService : ServiceBase
    {

        private TimeControlServer _server = null;
        private System.ComponentModel.IContainer components = null;

        public TimeControlService()
        {
            InitializeComponent();
            _service = this;
        }


        /// <summary>
        /// Links the static event handlers to the instance. The constructor sets it, so the last
        /// service constructed is the one used.
        /// </summary>
        private static TimeControlService _service = null;

        /// <summary>
        /// Does nothing until OnStart has created the server, so any event raised before that is
        /// dropped.
        /// </summary>
        private static void LogUser(string userName, bool logon, LogReason logReason)
        {
            if (_service != null)
            {
                if (_service._server != null)
                {
                    if (logon)
                        _service._server.Logon(userName, logReason);
                    else
                        _service._server.Logoff(userName, logReason);
                }
            }
        }

        private static void LogonHandler(String userName)
        {
            LogUser(userName, true, LogReason.Logon);
        }
        private static void LogoffHandler(String userName)
        {
            LogUser(userName, false, LogReason.Logon);
        }


        /// <summary>
        /// A starting screen saver ends the user's counted session and stopping it resumes one,
        /// both tagged ScreenSaver.
        /// </summary>
        private static void StartScreenSaverHandler(string userName)
        {
            LogUser(userName, false, LogReason.ScreenSaver);
        }
        private static void StopScreenSaverHandler(String userName)
        {
            LogUser(userName, true, LogReason.ScreenSaver);
        }

        private static void LockHandler(string userName)
        {
            LogUser(userName, false, LogReason.Lock);
        }
        private static void UnlockHandler(String userName)
        {
            LogUser(userName, true, LogReason.Lock);
        }




        protected override void OnStart(string[] args)
        {
            // Handlers are subscribed before the server exists; the null check in LogUser covers
            // events that arrive in between.
            SensLogon.Logon += new SensLogonEventHandler(LogonHandler);
            SensLogon.Logoff += new SensLogonEventHandler(LogoffHandler);
            SensLogon.StartScreenSaver += new SensLogonEventHandler(StartScreenSaverHandler);
            SensLogon.StopScreenSaver += new SensLogonEventHandler(StopScreenSaverHandler);
            SensLogon.DisplayLock += new SensLogonEventHandler(LockHandler);
            SensLogon.DisplayUnlock += new SensLogonEventHandler(UnlockHandler);
            _server = new TimeControlServer();
        }


        protected override void OnStop()
        {
            // Unsbscribe events
            SensLogon.Logon -= new SensLogonEventHandler(LogonHandler);
            // Removing a newly created delegate works because delegates to the same static method
            // compare equal.
            SensLogon.Logoff -= new SensLogonEventHandler(LogoffHandler);
            SensLogon.StartScreenSaver -= new SensLogonEventHandler(StartScreenSaverHandler);
            SensLogon.StopScreenSaver -= new SensLogonEventHandler(StopScreenSaverHandler);
            SensLogon.DisplayLock -= new SensLogonEventHandler(LockHandler);
            SensLogon.DisplayUnlock -= new SensLogonEventHandler(UnlockHandler);
            // Shutdown server
            _server.Shutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "CountTime";
        }
    }
}
