/*
 * Converts objects to and from XML strings with XmlSerializer, building a new serializer for the
 * runtime type on each call. Serialize can omit the declaration and namespace noise for compact
 * output, and Deserialize turns empty input into a default instance.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace PrireTia.Tools
{
	public class StringSerializer
	{
        /// <summary>
        /// blankXML drops the XML declaration. The empty prefix-to-namespace pair stops the
        /// serializer from adding the xsi and xsd namespace declarations to the root.
        /// </summary>
        public static string Serialize(object o,bool blankXML)
        {
            StringBuilder sb = new StringBuilder();
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(o.GetType());
            XmlWriterSettings xs_settings = new XmlWriterSettings();
            xs_settings.OmitXmlDeclaration = blankXML;
            XmlWriter xw = XmlWriter.Create(sb,xs_settings);
            
            try
            {
                if (blankXML)
                {
                    XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces();
                    xmlns.Add("", "");
                    xs.Serialize(xw, o, xmlns);
                }
                else
                    xs.Serialize(xw, o);
            }
            catch (Exception)
            {
                // Serialization errors reach the caller as the exception, never as returned text.
                throw;
            }
            finally
            {
                // Closing flushes the writer into sb; reading sb before this could return
                // incomplete XML.
                xw.Close();
            }

            return sb.ToString();
        }

		public static string Serialize(object o)
		{
            return Serialize(o, false);
		}

		public static object Deserialize(string xml, Type type)
		{
            
			// Null or empty input returns a new instance from the type's parameterless constructor
			// instead of throwing.
			if (string.IsNullOrEmpty(xml))
				return Activator.CreateInstance(type);

            StringReader sr = new StringReader(xml);
			System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(type);
			return xs.Deserialize(sr);
		}

	}
}
