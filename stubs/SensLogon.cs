// Stand-in for SENSLib, the COM interop of Windows' System Event Notification Service (SENS):
// Windows raises these logon events through COM, and there is no COM here. The Raise methods
// let a caller play Windows' part.
namespace SENSLib
{
    public delegate void SensLogonEventHandler(string userName);

    public static class SensLogon
    {
        public static event SensLogonEventHandler Logon;
        public static event SensLogonEventHandler Logoff;
        public static event SensLogonEventHandler StartScreenSaver;
        public static event SensLogonEventHandler StopScreenSaver;
        public static event SensLogonEventHandler DisplayLock;
        public static event SensLogonEventHandler DisplayUnlock;

        public static void RaiseLogon(string userName) { Raise(Logon, userName); }
        public static void RaiseLogoff(string userName) { Raise(Logoff, userName); }
        public static void RaiseStartScreenSaver(string userName) { Raise(StartScreenSaver, userName); }
        public static void RaiseStopScreenSaver(string userName) { Raise(StopScreenSaver, userName); }
        public static void RaiseDisplayLock(string userName) { Raise(DisplayLock, userName); }
        public static void RaiseDisplayUnlock(string userName) { Raise(DisplayUnlock, userName); }

        private static void Raise(SensLogonEventHandler handler, string userName)
        {
            if (handler != null)
                handler(userName);
        }
    }
}
