using System;
using System.Collections.Generic;

namespace Valrator.CountTime.Service
{
    public class UserInfo
    {

        public UserInfo(string name)
        {
            _name = name;
        }

        public UserSession Logon(LogReason logonReason)
        {
            UserSession session = new UserSession(DateTime.Now, logonReason);
            _sessions.Add(session);
            return session;
        }

        public UserSession Logon(LogReason logonReason, DateTime startTime)
        {
            UserSession session = new UserSession(startTime, logonReason);
            _sessions.Add(session);
            return session;
        }

        public List<UserSession> GetSessions(DateTime startTime, DateTime endTime)
        {
            List<UserSession> sessions = new List<UserSession>();
            for (int i = 0; i < _sessions.Count; i++)
            {
                UserSession session = _sessions[i];
                if ((session.LogoffTime >= startTime) && (session.LogonTime < endTime))
                    sessions.Add(session);
            }
            sessions.Sort();
            return sessions;
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        internal void AddSession(UserSession session)
        {
            _sessions.Add(session);
        }

        public TimeSpan GetLoggedTime(DateTime startTime, DateTime endTime)
        {
            TimeSpan time = TimeSpan.Zero;
            foreach (UserSession session in _sessions)
            {
                if ((session.LogoffTime >= startTime) && (session.LogonTime < endTime))
                {
                    DateTime sessionStart = session.LogonTime;
                    if (sessionStart < startTime)
                        sessionStart = startTime;
                    DateTime sessionEnd = session.LogoffTime;
                    if (sessionEnd > endTime)
                        sessionEnd = endTime;
                    time += (sessionEnd - sessionStart);
                }
            }
            return time;
        }

        private string _name;
        private List<UserSession> _sessions = new List<UserSession>();
    }
}
