/*
 * Stores a string-to-string dictionary as the attributes of one XML element, key as attribute name
 * and value as attribute value, so every key must be a valid XML name.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace PrireTia.Tools
{
    [XmlRoot("dictionary")]
    public class SerializableDictionary : Dictionary<string, string>, IXmlSerializable
    {
        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Reads every attribute of the current element; Add throws if a key is already in the
            // dictionary.
            for(int i=0; i!=reader.AttributeCount; ++i)
            {
                reader.MoveToNextAttribute();
                Add(reader.Name, reader.Value);
            }
            // Moves past the element so the calling XmlSerializer continues at the next node.
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (string key in this.Keys)
            {
                writer.WriteAttributeString(key, this[key]);
            }
        }
        #endregion
    }       
}
