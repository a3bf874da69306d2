/*
 * A session is open while its stored logoff time is DateTime.MaxValue, and for such a session
 * LogoffTime and Interval report up to now. Logoff may be called again, and the last call wins.
 */
using System;

namespace Valrator.CountTime.Service
{
	/// <summary>
	/// These values are written to the data file as integers, so renumbering them changes the
	/// meaning of saved sessions.
	/// </summary>
	public enum LogReason
	{
		Unknown = 0,
		Logon = 1,
		ScreenSaver = 2,
		Lock = 3,
		Sleep = 4,
	}

	public class UserSession : IComparable
	{
		private DateTime _logonTime;
		private DateTime _logoffTime;
		private LogReason _logonReason;
		private LogReason _logoffReason;

		public UserSession(DateTime logonTime, LogReason logonReason)
		{
			_logonTime = logonTime;
			_logoffTime = DateTime.MaxValue;
			_logonReason = logonReason;
		}

		public DateTime LogonTime
		{
			get { return _logonTime; }
		}

		public LogReason LogonReason
		{
			get { return _logonReason; }
		}

		public DateTime LogoffTime
		{
			get
			{
				if (_logoffTime == DateTime.MaxValue)
					return DateTime.Now;
				else
					return _logoffTime;
			}
		}

		public LogReason LogoffReason
		{
			get { return _logoffReason; }
		}

		public TimeSpan Interval
		{
			get { return this.LogoffTime - this.LogonTime; }
		}

		public void Logoff(DateTime logoffTime, LogReason logoffReason)
		{
			_logoffReason = logoffReason;
			_logoffTime = logoffTime;
		}

		/// <summary>
		/// Orders sessions by raw logon time for List.Sort. Comparing with anything that is not a
		/// UserSession throws.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is UserSession)
			{
				return this._logonTime.CompareTo(((UserSession)obj)._logonTime);
			}
			throw new NotImplementedException();
		}
	}
}
