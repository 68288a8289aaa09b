/*
 * Holds the counters, receipt numbers and identifiers stamped on a message for a connected device,
 * serialized with XmlSerializer under short element names. The public constructor gives each
 * numeric property the same value as its DefaultValue attribute, and the internal one copies state
 * from a ChduInfo. Each DateTime is marked XmlIgnore and serialized through a string twin that
 * writes "dd.MM.yyyy HH:mm:ss" and maps DateTime.MinValue to an empty string. SetOfflineNumber and
 * SetReceiptNumber update the current numbers and, when asked, the last-number fields, and ToBytes
 * hands the whole object to BConvert.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.ComponentModel;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Pečiatka správy pre pripojené zariadenie
    /// </summary>
    [Serializable]
    [XmlRoot("STAMP")]
    public class MessageStamp
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor and leaves out any element equal to
        /// its DefaultValue, so a missing element must come back as that default; the values set
        /// here keep that round trip intact.
        /// </summary>
        public MessageStamp()
        {
            LastFailBlock = -1;
            BeforeFailBlock = -1;
            FailCounts = 0;
            
            LastReceiptNumber = 0;
            LastOfflineNumber = 0;
            
            ReceiptNumber = 0;
            OfflineNumber = 0;
            Date = DateTime.Now;

            // Default settings
            IdentificationID = -1;
            AutentificationID = -1;
            StartChduID = -1;
        }

        /// <summary>
        /// BeforeFailBlock is reset to -1 and ReceiptNumber and OfflineNumber stay at 0, so only
        /// the copied ChduInfo state and the creation time vary.
        /// </summary>
        internal MessageStamp(ChduInfo chduInfo) 
        {
            LastFailBlock = chduInfo.LastFailBlock;
            BeforeFailBlock = -1;
            FailCounts = chduInfo.FailCounts;
            OldestFailBlock = chduInfo.OldestFailBlock;
            
            LastReceiptNumber = chduInfo.LastReceiptNumber;
            LastReceiptDate = chduInfo.LastReceiptDate;
            LastOfflineNumber = chduInfo.LastOfflineNumber;
            
            Date = DateTime.Now;
            IdentificationID = chduInfo.IdentificationID;
            AutentificationID = chduInfo.AutentificationID;
            StartChduID = chduInfo.StartChduID;
        }
              
        #region XmlElements

        [DefaultValue(-1)]
        [XmlElement("LFB")]
        public long LastFailBlock { get; set; }

        [DefaultValue(-1)]
        [XmlElement("BFB")]
        public long BeforeFailBlock { get; set; }

        [XmlElement("FC")]
        [DefaultValue(0)]
        public int FailCounts { get; set; }

        [DefaultValue("")]
        [XmlElement("OFDT")]
        public string OldestFailBlockStr
        {
            get 
            {
                string dateFormat = "dd.MM.yyyy HH:mm:ss";
                // MinValue stands for no value and maps to an empty string, which matches
                // DefaultValue("") so the element is not written.
                if (OldestFailBlock == DateTime.MinValue)
                    return string.Empty;
                return OldestFailBlock.ToString(dateFormat); 
            }
            set 
            {
                if (string.IsNullOrEmpty(value))
                    OldestFailBlock = DateTime.MinValue;
                else
                {
                    try
                    {
                        // The null provider means the current culture; text in another shape, such
                        // as one without seconds, falls back to DateTime.Parse, and text neither
                        // accepts throws FormatException.
                        OldestFailBlock = DateTime.ParseExact(value, "dd.MM.yyyy HH:mm:ss", null);
                    }
                    catch(FormatException)
                    {
                        OldestFailBlock = DateTime.Parse(value);
                    }
                }
            }
        }

        [XmlIgnore]
        public DateTime OldestFailBlock { get; set; }

        [DefaultValue(0)]
        [XmlElement("LRN")]
        public int LastReceiptNumber { get; set; }

        [XmlElement("LRNDT")]
        [DefaultValue("")]
        public string LastReceiptDateStr
        {
            get
            {
                string dateFormat = "dd.MM.yyyy HH:mm:ss";
                if (LastReceiptDate == DateTime.MinValue)
                    return string.Empty;
                return LastReceiptDate.ToString(dateFormat);
            }
            set 
            {
                if (string.IsNullOrEmpty(value))
                    LastReceiptDate = DateTime.MinValue;
                else
                {
                    try
                    {
                        LastReceiptDate = DateTime.ParseExact(value, "dd.MM.yyyy HH:mm:ss", null);
                    }
                    catch (FormatException)
                    {
                        LastReceiptDate = DateTime.Parse(value);
                    }
                }
            }
        }

        [XmlIgnore]
        public DateTime LastReceiptDate { get; set; }

        [XmlElement("LON")]
        [DefaultValue(0)]
        public int LastOfflineNumber { get; set; }

        [XmlElement("RN")]
        [DefaultValue(0)]
        public int ReceiptNumber { get; set; } 

        [DefaultValue(0)]
        [XmlElement("ON")]
        public int OfflineNumber { get; set; }

        /// <summary>
        /// Text that does not parse, including null or empty, sets OfflineNumber to 0 and leaves
        /// LastOfflineNumber alone; ("57", true) sets both to 57, ("57", false) only OfflineNumber.
        /// </summary>
        public void SetOfflineNumber(string paragonNumber, bool isNext)
        {
            int number;
            if (int.TryParse(paragonNumber, out number))
            {
                OfflineNumber = number;
                if (isNext)
                    LastOfflineNumber = OfflineNumber;
            }
            else
                OfflineNumber = 0;
        }


        /// <summary>
        /// Same parsing rule as SetOfflineNumber; with isNext the date is stored together with the
        /// number, and a failed parse leaves both last-receipt fields unchanged.
        /// </summary>
        public void SetReceiptNumber(string receiptNumber, DateTime receiptDate, bool isNext)
        {
            int number;
            if (int.TryParse(receiptNumber, out number))
            {
                ReceiptNumber = number;
                if (isNext)
                {
                    LastReceiptDate = receiptDate;
                    LastReceiptNumber = number;
                }
            }
            else
                ReceiptNumber = 0;
        }


        [XmlIgnore]
        public DateTime Date { get; set; }

        /// <summary>
        /// Same string mapping as OldestFailBlockStr; a stamp read from XML without a DT element
        /// keeps the time set by the public constructor, not MinValue.
        /// </summary>
        [XmlElement("DT")]
        [DefaultValue("")]
        public string DateString
        {
            get
            {
                string dateFormat = "dd.MM.yyyy HH:mm:ss";
                if (Date == DateTime.MinValue)
                    return string.Empty;
                return Date.ToString(dateFormat); 
            }
            set 
            {
                if (string.IsNullOrEmpty(value))
                    Date = DateTime.MinValue;
                else
                {
                    try
                    {
                        Date = DateTime.ParseExact(value, "dd.MM.yyyy HH:mm:ss", null);
                    }
                    catch (FormatException)
                    {
                        Date = DateTime.Parse(value);
                    }
                }
            }
        }

        [XmlElement("IU")]
        [DefaultValue(-1)]
        public long IdentificationID { get; set; }

        [DefaultValue(-1)]
        [XmlElement("AU")]
        public long AutentificationID { get; set; }

        [DefaultValue(-1)]
        [XmlElement("SU")]
        public long StartChduID { get; set; }

        #endregion

        #region methoods

        public byte[] ToBytes()
        {
            return BConvert.GetObjectBytes(this);
        }       

        #endregion
    }
}
