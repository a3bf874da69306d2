/*
 * Requests of the port 7901 protocol. A request with fields keeps them as attributes of the root
 * Message element and reads them back under the same names, so BaseMessage.Read rebuilds what
 * Write sent. RequestUserList and RequestVersion have no fields and use the empty read and write
 * of RequestMessage. Renaming an attribute on one side only breaks every peer that still uses the
 * old name.
 */
using System;
using System.Xml;

namespace Valrator.CountTime.Lib.Messages
{
    [Serializable]
    public class RequestUserList : RequestMessage
    {
    }

    [Serializable]
    public class RequestVersion : RequestMessage
    {
    }

    [Serializable]
    public class RequestUserLoggedTime : RequestMessage
    {
        /// <summary>
        /// BaseMessage.Read needs this constructor: it builds the object through
        /// Activator.CreateInstance with no arguments before ReadFromXML fills the properties.
        /// Declaring the other constructor removes the implicit parameterless one.
        /// </summary>
        public RequestUserLoggedTime()
        {
        }

        public RequestUserLoggedTime(string userName, DateTime startTime, DateTime endTime, string tag)
        {
            UserName = userName;
            StartTime = startTime;
            EndTime = endTime;
            Tag = tag;
        }

        public string UserName { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public string Tag { get; private set; }

        protected override void ReadFromXML(XmlDocument xml)
        {
            // GetAttribute gives an empty string for a missing attribute, so UserName and Tag
            // never come back as null.
            UserName = xml.DocumentElement.GetAttribute("UserName");
            // RoundtripKind keeps the DateTimeKind: a local time goes out with its offset and
            // comes back local, and a UTC time ends in Z. An empty or missing attribute throws
            // FormatException.
            StartTime = XmlConvert.ToDateTime(xml.DocumentElement.GetAttribute("StartTime"), XmlDateTimeSerializationMode.RoundtripKind);
            EndTime = XmlConvert.ToDateTime(xml.DocumentElement.GetAttribute("EndTime"), XmlDateTimeSerializationMode.RoundtripKind);
            Tag = xml.DocumentElement.GetAttribute("Tag");
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            xml.DocumentElement.SetAttribute("UserName", UserName);
            xml.DocumentElement.SetAttribute("StartTime", XmlConvert.ToString(StartTime, XmlDateTimeSerializationMode.RoundtripKind));
            xml.DocumentElement.SetAttribute("EndTime", XmlConvert.ToString(EndTime, XmlDateTimeSerializationMode.RoundtripKind));
            xml.DocumentElement.SetAttribute("Tag", Tag);
        }
    }

    [Serializable]
    public class LogonCommand : RequestMessage
    {
        public LogonCommand()
        {
        }

        public LogonCommand(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }

        protected override void ReadFromXML(XmlDocument xml)
        {
            UserName = xml.DocumentElement.GetAttribute("UserName");
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            xml.DocumentElement.SetAttribute("UserName", UserName);
        }
    }

    [Serializable]
    public class RequestRegister : RequestMessage
    {
        public RequestRegister()
        {
        }

        public RequestRegister(string email, string productKey)
        {
            Email = email;
            ProductKey = productKey;
        }

        public string Email { get; private set; }
        public string ProductKey { get; private set; }

        protected override void ReadFromXML(XmlDocument xml)
        {
            Email = xml.DocumentElement.GetAttribute("Email");
            ProductKey = xml.DocumentElement.GetAttribute("ProductKey");
        }

        protected override void WriteToXML(XmlDocument xml)
        {
            xml.DocumentElement.SetAttribute("Email", Email);
            xml.DocumentElement.SetAttribute("ProductKey", ProductKey);
        }
    }
}
