/*
 * Saves and restores the print parameters of a DataMessage. The DataMessage constructor copies the
 * header's PrintParams, and each item's PrintParams into an array by position. ToXml and FromXml
 * round-trip that snapshot as compact XML, and SetParams writes it back onto a message. Items are
 * matched by index only, so the restoring message must list its items in the same order.
 */
using System;
using System.Xml.Serialization;
using PrireTia.Tools;
using PrireTia.WebClient;

namespace PrireTia.Print
{
    [XmlRootAttribute("PP")]
    public class PrintParamsStore
    {
        /// <summary>
        /// XmlSerializer needs this constructor in FromXml.
        /// </summary>
        public PrintParamsStore() { }
        
        [XmlElement("HP")]
        public PrintParams HeaderParams
        {
            get;
            set;
        }

        [XmlElement("IP")]
        public PrintParams[] ItemParams
        {
            get;
            set;
        }


        public static PrintParamsStore FromXml(string xml)
        {
            return (PrintParamsStore)StringSerializer.Deserialize(xml, typeof(PrintParamsStore));
        }

        public string ToXml()
        {
            return StringSerializer.Serialize(this, true);
        }  

      

        /// <summary>
        /// A null header leaves the message's params unchanged, and null or empty ItemParams leaves
        /// the items untouched. Otherwise the counts must match; for example, 3 stored params
        /// against 2 items throws with '2&lt;&gt;3'.
        /// </summary>
        public void SetParams(DataMessage dm)
        {
            if(this.HeaderParams!=null)
                dm.PrintParams = this.HeaderParams;

            if (this.ItemParams != null && this.ItemParams.Length > 0)
            {
                if (dm.items == null || dm.items.Count != this.ItemParams.Length)
                    throw new Exception("Datamessage ma iny pocet itemov ako ulozene print params " + dm.items?.Count + "<>" + this.ItemParams.Length);


                for (int i = 0; i != dm.items.Count; i++)
                {
                    dm.items[i].PrintParams = this.ItemParams[i];
                }
            }

        }

        public PrintParamsStore(DataMessage dm)
        {
            this.HeaderParams = dm.PrintParams;
            if (dm.items != null && dm.items.Count > 0)
            {
                this.ItemParams = new PrintParams[dm.items.Count];

                for (int i = 0; i != dm.items.Count; i++)
                {
                    this.ItemParams[i] = dm.items[i].PrintParams;
                }
            }
        }

    }
}
