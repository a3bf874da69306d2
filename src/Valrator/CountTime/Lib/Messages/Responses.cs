/*
 * Answers of the protocol, each a ResponseMessage, so a caller can cast the result of
 * BaseMessage.Read or recognise the plain answer. Most of them carry their values as attributes of
 * the Message element. ResponseUserList instead writes one User child element per name.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Valrator.CountTime.Lib.Messages
{
    [Serializable]
    public class ResponseUserList : ResponseMessage
    {
        /// <summary>
        /// Created with the object and never replaced: the sender fills Users before Write, and
        /// ReadFromXML appends to it. An empty list goes out as no User elements and comes back
        /// empty.
        /// </summary>
        private List<string> _users = new List<string>();

        public List<string> Users
        {
            get { return _users; }
        }

        protected override void ReadFromXML(XmlDocument xml)
        {
            // GetElementsByTagName returns elements in document order, so names arrive in the
            // order they were written.
            foreach (XmlElement user in xml.DocumentElement.GetElementsByTagName("User"))
                _users.Add(user.InnerText);
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            foreach (string user in _users)
                xml.DocumentElement.AppendChild(xml.CreateElement("User")).InnerText = user;
        }
    }

    [Serializable]
    public class ResponseUserLoggedTime : ResponseMessage
    {
        public ResponseUserLoggedTime()
        {
        }

        public ResponseUserLoggedTime(string userName, TimeSpan loggedTime, string tag)
        {
            UserName = userName;
            LoggedTime = loggedTime;
            Tag = tag;
        }

        public string UserName { get; private set; }
        public TimeSpan LoggedTime { get; private set; }
        public string Tag { get; private set; }

        protected override void ReadFromXML(XmlDocument xml)
        {
            UserName = xml.DocumentElement.GetAttribute("UserName");
            // The span goes as an XML duration: 1.5 hours is written as PT1H30M and parsed back.
            // An empty attribute throws FormatException.
            LoggedTime = XmlConvert.ToTimeSpan(xml.DocumentElement.GetAttribute("LoggedTime"));
            Tag = xml.DocumentElement.GetAttribute("Tag");
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            xml.DocumentElement.SetAttribute("UserName", UserName);
            xml.DocumentElement.SetAttribute("LoggedTime", XmlConvert.ToString(LoggedTime));
            xml.DocumentElement.SetAttribute("Tag", Tag);
        }
    }

    [Serializable]
    public class ResponseVersion : ResponseMessage
    {
        public ResponseVersion()
        {
        }

        public ResponseVersion(string version, string email)
        {
            Version = version;
            Email = email;
        }

        public string Version { get; private set; }
        public string Email { get; private set; }

        protected override void ReadFromXML(XmlDocument xml)
        {
            Version = xml.DocumentElement.GetAttribute("Version");
            Email = xml.DocumentElement.GetAttribute("Email");
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            xml.DocumentElement.SetAttribute("Version", Version);
            xml.DocumentElement.SetAttribute("Email", Email);
        }
    }

    [Serializable]
    public class ResponseRegister : ResponseMessage
    {
        public ResponseRegister()
        {
        }

        public ResponseRegister(bool valid)
        {
            Valid = valid;
        }

        public bool Valid { get; private set; }

        protected override void ReadFromXML(XmlDocument xml)
        {
            // ToBoolean accepts true, false, 1 or 0, and ToString writes true or false.
            Valid = XmlConvert.ToBoolean(xml.DocumentElement.GetAttribute("Valid"));
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            xml.DocumentElement.SetAttribute("Valid", XmlConvert.ToString(Valid));
        }
    }
}
