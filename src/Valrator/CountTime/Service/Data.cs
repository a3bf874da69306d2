/*
 * Keeps the registration email and key plus a set of users, each holding their sessions, and moves
 * them to and from a binary stream. Save writes the current format version, both registration
 * strings, the user count, and then for each user the name, a session count and each session's
 * logon time, logon reason, logoff time and logoff reason. Load reads the same layout back. It
 * rejects newer versions and reads the registration strings only for version 2 and above. Save
 * writes only sessions that reach into the last 60 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using Valrator.CountTime.Lib;

namespace Valrator.CountTime.Service
{
    public class Data
    {
        /// <summary>
        /// Format version that Save writes. Load throws for anything larger and reads the two
        /// registration strings only when the stored version is above 1.
        /// </summary>
        private const uint _version = 2;

        /// <summary>
        /// Days of history kept by Save: if a file is saved on day 100, a session that ended on day
        /// 39 overlaps nothing after day 40 and is not written.
        /// </summary>
        const int _storedDays = 60;

        /// <summary>
        /// Items are keyed by UserInfo.Name under NoCaseStringComparer. Adding a second user whose
        /// name the comparer treats as equal throws, so new users go through GetUserInfo.
        /// </summary>
        class UserList : KeyedCollection<string, UserInfo>
        {
            protected override string GetKeyForItem(UserInfo item)
            {
                return item.Name;
            }
            public UserList()
                : base(new NoCaseStringComparer())
            {
            }
        }

        private string _regEmail;
        private string _regKey;
        private UserList _users = new UserList();

        public Data()
        {
        }

        /// <summary>
        /// The stream is read in exactly the order Save writes it. Any read or version error
        /// propagates to the caller, and the reader, with the stream, is closed only when
        /// closeStream is true.
        /// </summary>
        public static Data Load(Stream stream, bool closeStream)
        {
            Data data = new Data();
            BinaryReader reader = new BinaryReader(stream);
            try
            {
                uint version = reader.ReadUInt32();
                if (version > _version)
                    throw new Exception(String.Format("Data stored in version {0}. Only versions {1} and below are supported", version, _version));
                if (version > 1)
                {
                    data.RegEmail = reader.ReadString();
                    data.RegKey = reader.ReadString();
                }
                int userCount = reader.ReadInt32();
                for (int i = 0; i < userCount; i++)
                {
                    // With create set, a name that appears twice in the stream has both groups of
                    // sessions merged into one user instead of throwing.
                    UserInfo user = data.GetUserInfo(reader.ReadString(), true);
                    int sessionCount = reader.ReadInt32();
                    for (int j = 0; j < sessionCount; j++)
                    {
                        // Every loaded session gets a concrete logoff time, because Save writes
                        // the current time for sessions that were still open.
                        UserSession userSession = new UserSession(ReadDateTime(reader), (LogReason)reader.ReadInt32());
                        userSession.Logoff(ReadDateTime(reader), (LogReason)reader.ReadInt32());
                        user.AddSession(userSession);
                    }
                }
                return data;
            }
            finally
            {
                if (closeStream)
                    reader.Close();
            }
        }

        public void Save(Stream stream, bool closeStream)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            try
            {
                writer.Write(_version);
                // BinaryWriter.Write(string) throws on null, so a null value is replaced with an
                // empty string in the property itself, not only in the output.
                if (RegEmail == null)
                    RegEmail = String.Empty;
                writer.Write(RegEmail);
                if (RegKey == null)
                    RegKey = String.Empty;
                writer.Write(RegKey);
                writer.Write(_users.Count);
                foreach (UserInfo user in _users)
                {
                    writer.Write(user.Name);
                    // GetSessions returns the sessions sorted by logon time. The MaxValue upper
                    // bound keeps every session whose end is at or after the cutoff.
                    List<UserSession> sessions = user.GetSessions(DateTime.Now - TimeSpan.FromDays(_storedDays), DateTime.MaxValue);
                    writer.Write(sessions.Count);
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        UserSession session = sessions[i];
                        WriteDateTime(writer, session.LogonTime);
                        writer.Write((int)session.LogonReason);

                        WriteDateTime(writer, session.LogoffTime);
                        writer.Write((int)session.LogoffReason);
                    }
                }
            }
            finally
            {
                // Closing also closes the underlying stream. Otherwise the writer is only flushed,
                // so the caller's stream holds all the bytes while it stays open.
                if (closeStream)
                    writer.Close();
                else
                    writer.Flush();
            }
        }

        /// <summary>
        /// Returns null when the name is absent and create is false. With create true, an absent
        /// name is added and returned.
        /// </summary>
        public UserInfo GetUserInfo(string userName, bool create)
        {
            UserInfo userInfo = null;
            if (_users.Contains(userName))
                userInfo = _users[userName];
            else
                if (create)
                {
                    userInfo = new UserInfo(userName);
                    _users.Add(userInfo);
                }

            return userInfo;
        }

        private static void WriteDateTime(BinaryWriter writer, DateTime dateTime)
        {
            // ToBinary and FromBinary in ReadDateTime keep the DateTime Kind, so times round-trip
            // through the file unchanged.
            writer.Write(dateTime.ToBinary());
        }

        private static DateTime ReadDateTime(BinaryReader reader)
        {
            return DateTime.FromBinary(reader.ReadInt64());
        }

        /// <summary>
        /// Returns a new list of names in collection order, so callers can change it without
        /// touching _users.
        /// </summary>
        public List<string> GetUsers()
        {
            List<string> users = new List<string>();
            foreach (UserInfo user in _users)
            {
                users.Add(user.Name);
            }
            return users;
        }

        public string RegEmail
        {
            get { return _regEmail; }
            set { _regEmail = value; }
        }

        public string RegKey
        {
            get { return _regKey; }
            set { _regKey = value; }
        }
    }
}
