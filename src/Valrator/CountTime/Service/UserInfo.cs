/*
 * Holds one user's sessions in insertion order and answers range queries over them. Sessions still
 * open count up to the current time, through UserSession.LogoffTime.
 */
using System;
using System.Collections.Generic;

namespace Valrator.CountTime.Service
{
	public class UserInfo
	{
		private string _name;
		private List<UserSession> _sessions = new List<UserSession>();

		public UserInfo(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		public UserSession Logon(LogReason logReason)
		{
			return Logon(logReason, DateTime.Now);
		}

		public UserSession Logon(LogReason logReason, DateTime logonTime)
		{
			UserSession session = new UserSession(logonTime, logReason);
			_sessions.Add(session);
			return session;
		}

		public void AddSession(UserSession session)
		{
			_sessions.Add(session);
		}

		/// <summary>
		/// Clips each overlapping session to the range and sums the results. For example, a session
		/// from 08:00 to 12:00 queried from 10:00 to 18:00 adds 2 hours.
		/// </summary>
		public TimeSpan GetLoggedTime(DateTime start, DateTime end)
		{
			TimeSpan total = TimeSpan.Zero;
			foreach (UserSession session in _sessions)
			{
				if ((session.LogoffTime >= start) && (session.LogonTime <= end))
				{
					DateTime sessionStart;
					if (session.LogonTime > start)
						sessionStart = session.LogonTime;
					else
						sessionStart = start;

					DateTime sessionEnd;
					if (session.LogoffTime < end)
						sessionEnd = session.LogoffTime;
					else
						sessionEnd = end;

					TimeSpan sessionInterval = sessionEnd - sessionStart;
					// Zero or negative spans are skipped, such as a session closed at its own
					// logon time.
					if (sessionInterval > TimeSpan.Zero)
						total += sessionInterval;
				}
			}
			return total;
		}

		public List<UserSession> GetSessions(DateTime start, DateTime end)
		{
			List<UserSession> sessions = new List<UserSession>();
			foreach (UserSession session in _sessions)
			{
				if ((session.LogoffTime >= start) && (session.LogonTime <= end))
					sessions.Add(session);
			}
			// Sorting uses UserSession.CompareTo, so the result is ordered by logon time.
			sessions.Sort();
			return sessions;
		}
	}
}
