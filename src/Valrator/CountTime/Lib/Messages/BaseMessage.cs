using System;
using System.IO;
using System.Xml;

namespace Valrator.CountTime.Lib.Messages
{
    /// <summary>
    /// A message of the protocol on port 7901: one request and one answer per connection.
    /// It goes as the XML of one "Message" element, whose Type attribute names its class,
    /// written as a length-prefixed string, so that the stream stays open for the answer.
    /// </summary>
    [Serializable]
    public abstract class BaseMessage
    {
        private const string TypeAttribute = "Type";

        public static BaseMessage Read(Stream stream)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(new BinaryReader(stream).ReadString());
            string typeName = xml.DocumentElement.GetAttribute(TypeAttribute);
            Type type = typeof(BaseMessage).Assembly.GetType(typeName);
            if (type == null || !type.IsSubclassOf(typeof(BaseMessage)))
                throw new InvalidDataException("Unknown message " + typeName);

            BaseMessage message = (BaseMessage)Activator.CreateInstance(type, true);
            message.ReadFromXML(xml);
            return message;
        }

        public void Write(Stream stream)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<Message/>");
            xml.DocumentElement.SetAttribute(TypeAttribute, GetType().FullName);
            WriteToXML(xml);

            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(xml.OuterXml);
            writer.Flush();
        }

        protected abstract void ReadFromXML(XmlDocument xml);

        protected abstract void WriteToXML(XmlDocument xml);
    }

    [Serializable]
    public abstract class RequestMessage : BaseMessage
    {
        protected override void ReadFromXML(XmlDocument xml)
        {
        }

        protected override void WriteToXML(XmlDocument xml)
        {
        }
    }

    /// <summary>
    /// The plain answer, for a request that has no answer of its own.
    /// </summary>
    [Serializable]
    public class ResponseMessage : BaseMessage
    {
        protected override void ReadFromXML(XmlDocument xml)
        {
        }

        protected override void WriteToXML(XmlDocument xml)
        {
        }
    }
}
