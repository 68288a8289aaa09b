/*
 * Serializable message that pairs an EServiceMessage value, stored as its int, with text, and
 * hands its byte conversion to BConvert; the DefaultValue lets XmlSerializer omit MSG when the
 * text is empty.
 */
using System;
using System.Xml.Serialization;

namespace PrireTia.CHDU
{
    [Serializable]
    public class ServiceMessage
    {
        public ServiceMessage()
        {
        }

        public ServiceMessage(EServiceMessage id, string message)
        {
            ID = (int)id;
            Message = message;
        }

        [XmlElement("ID")]
        public int ID { get; set; }

        [XmlElement("MSG"), System.ComponentModel.DefaultValue("")]
        public string Message { get; set; }

        public byte[] GetBytes()
        {
            return BConvert.GetObjectBytes(this);
        }

    }

}
