/*
 * Tracks how long each user is logged on. It persists the data to a file and answers requests on a
 * loopback TCP port. The constructor loads the data file, starts the listener thread and starts a
 * watcher for power events. Logon, Logoff and Sleep open and close sessions in _openSessions while
 * holding the lock on _data, and each change saves the file. Resume only resets _startTime, which
 * Logoff uses as the assumed logon time when no session is open. Shutdown sets _shutdown, wakes
 * the blocking listener with a message sent to itself, waits for the thread and saves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Valrator.CountTime.Lib;
using Valrator.CountTime.Lib.Messages;
using System.IO;
using System.Xml;
using System.Management;
using Valrator.CountTime.Lib.Kagi;

namespace Valrator.CountTime.Service
{
	public class TimeControlServer
	{
		private const string DataFileName = "data.dat";

		private Thread _tcpThread = null;
		private TcpListener _tcpListener = null;
		private ManagementEventWatcher _watcher;

		private string _dataFilePath;

		private Data _data;
		/// <summary>
		/// Open sessions keyed by the normalized user name, compared with NoCaseStringComparer, so
		/// a user has at most one open session here.
		/// </summary>
		private Dictionary<string, UserSession> _openSessions;
		private bool _shutdown;
		/// <summary>
		/// Time the server started or last resumed. Logoff uses it as the logon time for a user
		/// with no open session.
		/// </summary>
		private DateTime _startTime;

		public TimeControlServer()
		{
			try
			{
				string appFolder = Utils.GetAppFolderPath();
				if (!Directory.Exists(appFolder))
					Directory.CreateDirectory(appFolder);

				_dataFilePath = Path.Combine(appFolder, DataFileName);

				Log("Server starting " + Assembly.GetEntryAssembly().GetName().Version.ToString());

				_startTime = DateTime.Now;
				_openSessions = new Dictionary<string, UserSession>(new NoCaseStringComparer());

				Directory.CreateDirectory(appFolder);
				Log("Server started");


				// Any failure while loading, such as a damaged file or a newer format version,
				// leaves an empty Data. The next SaveData then overwrites the old file.
				if (File.Exists(_dataFilePath))
				{
					try
					{
						FileStream stream = new FileStream(_dataFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
						_data = Data.Load(stream, true);
					}
					catch
					{
						_data = new Data();
					}
				}
				else
					_data = new Data();

				_tcpThread = new Thread(new ThreadStart(TCPThreadProcess));
				_tcpThread.Start();


				WqlEventQuery query = new WqlEventQuery("Win32_PowerManagementEvent");
				_watcher = new ManagementEventWatcher(query);
				_watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
				_watcher.Start();

			}
			catch (Exception e)
			{
				LogException(e);
				throw;
			}
		}

		private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
		{
			try
			{
				// Errors from reading the event are only logged, not rethrown, because this
				// handler runs on the watcher's thread.
				switch (Convert.ToInt32(e.NewEvent.Properties["EventType"].Value))
				{
					case 4: // suspend
						this.Sleep();
						break;

					case 7: // resume
						this.Resume();
						break;

					default:
						break;
				}
			}
			catch (Exception ex)
			{
				Log(ex.Message);
			}
		}


		/// <summary>
		/// Each open session ends now with reason Sleep, and the map is emptied. After waking, a
		/// user has no open session until a Logon arrives or a Logoff creates one from _startTime.
		/// </summary>
		public void Sleep()
		{
			Log("Sleep");
			lock (_data)
			{
				foreach (UserSession session in _openSessions.Values)
					session.Logoff(DateTime.Now, LogReason.Sleep);
				_openSessions.Clear();

				SaveData();
			}
		}

		public void Resume()
		{
			Log("Resume");
			// A later Logoff with no open session then counts time from the wake-up rather than
			// from before the sleep.
			_startTime = DateTime.Now;
		}

		public void Shutdown()
		{
			try
			{
				Log("Server stopping");
				// The listener loop checks this flag only after each handled connection, so the
				// connection below is needed to end it.
				_shutdown = true;
				if (_watcher != null)
					_watcher.Stop();

				if (_tcpThread != null)
				{
					// we will send message to exit watch thread
					TcpClient shutdownTcpClient = new TcpClient();
					// Connects to the server's own listener on the same port so the blocked
					// AcceptTcpClient returns. After that request is handled, the loop sees
					// _shutdown and exits.
					shutdownTcpClient.Connect(IPAddress.Parse("127.0.0.1"), 7901);
					if (shutdownTcpClient.Connected)
					{
						Stream stream = shutdownTcpClient.GetStream();
						new ShutdownMessage().Write(stream);
						stream.Flush();

						// Waits up to 30 seconds for a clean exit, then aborts the thread and
						// waits up to 30 seconds more.
						_tcpThread.Join(TimeSpan.FromSeconds(30));
						if (_tcpThread.IsAlive)
						{
							_tcpThread.Abort();
							_tcpThread.Join(TimeSpan.FromSeconds(30));
						}
					}
					shutdownTcpClient.Close();
				}
				// Saved after the listener has stopped, so no request can change the data after
				// this write.
				SaveData();
				Log("Server stopped");
			}
			catch (Exception e)
			{
				LogException(e);
				throw;
			}
		}

		/// <summary>
		/// FileMode.Create truncates any existing file. The lock on _data is reentrant, so Logon,
		/// Logoff and Sleep can call this while already holding it.
		/// </summary>
		private void SaveData()
		{
			if (_data != null)
			{
				Log("Saving data");
				lock (_data)
				{
					FileStream fs = new FileStream(_dataFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
					_data.Save(fs, true);
				}
				Log("Data saved");
			}
		}

		/// <summary>
		/// Carries no content. Only its type matters, as the signal sent by Shutdown.
		/// </summary>
		[Serializable]
		class ShutdownMessage : BaseMessage
		{
			public ShutdownMessage()
			{
			}

			protected override void ReadFromXML(XmlDocument xml)
			{
			}

			protected override void WriteToXML(XmlDocument xml)
			{
			}
		}

		void TCPThreadProcess()
		{
			try
			{
				_tcpListener = new TcpListener(IPAddress.Loopback, 7901);
				_tcpListener.Start();

				try
				{
					do
					{
						// Connections are handled one at a time on this thread: each one is read,
						// answered and closed before the next is accepted.
						TcpClient client = _tcpListener.AcceptTcpClient();
						NetworkStream stream = client.GetStream();
						ProcessCommand(stream);
						client.Close();

					} while (!_shutdown);
				}
				finally
				{
					_tcpListener.Stop();
				}
			}
			catch (Exception e)
			{
				LogException(e);
				throw;
			}
		}

		/// <summary>
		/// Builds one log line from the exception and all its inner exceptions, for example "Error:
		/// outer &gt; inner".
		/// </summary>
		void LogException(Exception e)
		{
			string text = e.Message;
			e = e.InnerException;
			while (e != null)
			{
				text += " > " + e.Message;
				e = e.InnerException;
			}
			Log("Error: " + text);
		}

		/// <summary>
		/// Reads one request per connection. When no branch builds a response, for an unknown type,
		/// an unknown user or a logon command, an empty ResponseMessage is sent. On an exception it
		/// only logs and writes nothing.
		/// </summary>
		private void ProcessCommand(Stream stream)
		{
			try
			{
				RequestMessage message = BaseMessage.Read(stream) as RequestMessage;
				ResponseMessage response = null;

				if (message != null)
				{
					if (message is RequestUserList)
					{
						ResponseUserList result = new ResponseUserList();
						List<string> users = _data.GetUsers();
						result.Users.AddRange(users);
						response = result;
					}
					else
						if (message is RequestUserLoggedTime)
						{
							RequestUserLoggedTime request = message as RequestUserLoggedTime;
							if (request != null)
							{
								// A user with no record gets no specific response and falls
								// through to the empty ResponseMessage.
								UserInfo userInfo = _data.GetUserInfo(NormilizeUserName(request.UserName), false);
								if (userInfo != null)
								{
									TimeSpan loggedTime = userInfo.GetLoggedTime(request.StartTime, request.EndTime);
									response = new ResponseUserLoggedTime(NormilizeUserName(request.UserName), loggedTime, request.Tag);
								}
							}
						}
						else
							if (message is RequestVersion)
							{
								// The stored email is reported only when the registration
								// validates, and is empty otherwise.
								string userEmail = string.Empty;
								if (this.ValidateRegistration())
									userEmail = _data.RegEmail;
								response = new ResponseVersion("1.1", userEmail);
							}
							else
								if (message is LogonCommand)
								{
									LogonCommand command = message as LogonCommand;
									// Any exception that Logon rethrows is caught below, so the
									// client gets no response.
									this.Logon(command.UserName, LogReason.Logon);
								}
								else
									if (message is RequestRegister)
									{
										RequestRegister command = message as RequestRegister;
										// Only the in-memory values change here. They reach the
										// file on the next SaveData.
										_data.RegEmail = command.Email;
										_data.RegKey = command.ProductKey;
										response = new ResponseRegister(this.ValidateRegistration());
									}
				}
				if (response == null)
					response = new ResponseMessage();
				response.Write(stream);
			}
			catch (Exception e)
			{
				LogException(e);
				return;
			}
		}

		private void Log(string text)
		{
			Valrator.CountTime.Lib.Utils.Log(text);
		}

		/// <summary>
		/// Valid only when GetSeed gives a non-empty value for the stored email and decoding the
		/// stored key yields that same value.
		/// </summary>
		private bool ValidateRegistration()
		{
			ACG acg = new ACG();
			string rc_seed = acg.GetSeed(_data.RegEmail);
			if (!String.IsNullOrEmpty(rc_seed) &&
				acg.Decode(_data.RegKey) == rc_seed)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Drops everything up to and including the first backslash, so "DOMAIN\bob" becomes "bob".
		/// A name without a backslash is returned unchanged.
		/// </summary>
		private string NormilizeUserName(string userName)
		{
			string name = userName;
			int idx = name.IndexOf('\\');
			if (idx >= 0)
				name = name.Remove(0, idx + 1);
			return name;
		}

		public void Logon(string userName, LogReason logReason)
		{
			try
			{
				userName = NormilizeUserName(userName);
				Log(string.Format("Logon: {0} reason: {1}", userName, logReason));
				UserInfo userInfo;
				UserSession session;
				lock (_data)
				{
					userInfo = _data.GetUserInfo(userName, true);
					if (_openSessions.TryGetValue(userName, out session))
					{
						// just in case open session was exists
						session.Logoff(session.LogonTime, logReason);
						Log("Error: Open session was found");
					}

					session = userInfo.Logon(logReason);
					_openSessions[userName] = session;

					SaveData();
				}
			}
			catch (Exception e)
			{
				LogException(e);
				throw;
			}
		}

		/// <summary>
		/// If no session is open, a session with reason Unknown is created from _startTime and then
		/// closed. For example, start at 09:00 and logoff at 17:00 records 8 hours.
		/// </summary>
		public void Logoff(string userName, LogReason logReason)
		{
			try
			{
				userName = NormilizeUserName(userName);
				Log(string.Format("Logoff: {0} reason: {1}", userName, logReason));
				UserSession session;
				UserInfo userInfo;
				lock (_data)
				{
					if (!_openSessions.TryGetValue(userName, out session))
					{
						Log(string.Format("Open session for user {0} was not found", userName));
						userInfo = _data.GetUserInfo(userName, true);
						session = userInfo.Logon(LogReason.Unknown, _startTime);
						_openSessions[userName] = session;
					}

					session.Logoff(DateTime.Now, logReason);
					_openSessions.Remove(userName);
					SaveData();
				}
			}
			catch (Exception e)
			{
				LogException(e);
				throw;
			}
		}
	}
}
