/*
 * Builds the nested object tree of a nexo payment request from one NexoPaymentData. NexoPayment
 * wraps a SaleToPOIRequest, which holds a MessageHeader and a PaymentRequest; the PaymentRequest
 * holds SaleData, PaymentTransaction and PaymentData. Each constructor takes the same
 * NexoPaymentData and copies values out of it, with some header and currency values fixed as
 * constants. Amount must be set on the data before a NexoPayment is built, because PaymentType
 * reads it during construction. Reading SaleID or POIID queries the processor id through WMI, so
 * building one header runs that query twice.
 */
using System;

namespace eKasaRestServer.nexo
{
    class NexoPayment
    {
        public SaleToPOIRequest SaleToPOIRequest;

        /// <summary>
        /// The whole tree is built here in one pass, so changes to the data object made afterwards
        /// do not reach it.
        /// </summary>
        public NexoPayment(NexoPaymentData data)
        {
            SaleToPOIRequest = new SaleToPOIRequest(data);  
        }
    }
    class SaleToPOIRequest
    {
        public MessageHeader MessageHeader;
        public PaymentRequest PaymentRequest;

        public SaleToPOIRequest(NexoPaymentData data)
        {
            MessageHeader = new MessageHeader(data);
            PaymentRequest = new PaymentRequest(data);
        }
    }
    class PaymentRequest
    {
        public SaleData SaleData;
        public PaymentTransaction PaymentTransaction;
        public PaymentData PaymentData;

        public PaymentRequest(NexoPaymentData data)
        {
            // PaymentData is built first and reads PaymentType, so a null Amount throws here
            // before the other parts are built.
            PaymentData = new PaymentData(data);
            SaleData = new SaleData(data);
            PaymentTransaction = new PaymentTransaction(data);

        }
    }
    class MessageHeader
    {
        public string SaleID;
        public string POIID;
        public string ServiceID;
        public string MessageClass = "Service";
        public string MessageType = "Request";
        public string ProtocolVersion = "3.1";
        public string MessageCategory = "Payment";

        public MessageHeader(NexoPaymentData data)
        {
            // Each of these two reads runs its own WMI query; both fields end up with the same
            // processor id.
            this.SaleID = data.SaleID;
            this.POIID = data.POIID;
            this.ServiceID = data.ServiceId;
        }
    }
    class SaleData
    {
        public SaleTransactionID SaleTransactionID; 
        public SaleData(NexoPaymentData data)
        {
            this.SaleTransactionID = new SaleTransactionID(data);
        }
    }
    class SaleTransactionID
    {
        public int TransactionID;      
        public string TimeStamp;   
        public SaleTransactionID(NexoPaymentData data)
        {
            // At 14:03:27.045 the value is 140327045; the largest possible value, 235959999, fits
            // in an int.
            this.TransactionID = data.TransactionId;
            this.TimeStamp = data.Timestamp;
        }
    }
    class AmountsReq
    {
        public string RequestedAmount;
        /// <summary>
        /// Currency stays EUR whatever the amount, including refunds.
        /// </summary>
        public string Currency = "EUR";
        public AmountsReq(NexoPaymentData data)
        {
            // Copied as the same string, sign included, so a refund is sent as a negative amount.
            this.RequestedAmount = data.Amount;
        }
    }
    class ProprietaryTags
    {
        public bool PrintReceipt; 
        public ProprietaryTags()
        {
            this.PrintReceipt = false;
        }
    }
    class PaymentTransaction
    {
        public AmountsReq AmountsReq;
        /// <summary>
        /// The initializer runs before the constructor body, so each PaymentTransaction gets its
        /// own ProprietaryTags instance with PrintReceipt false.
        /// </summary>
        public ProprietaryTags ProprietaryTags = new ProprietaryTags();        
        public PaymentTransaction(NexoPaymentData data)
        {
            AmountsReq = new AmountsReq(data);
        }
    }
    class PaymentData
    {
        public string PaymentType;
        public PaymentData(NexoPaymentData data)
        {
            this.PaymentType = data.PaymentType;
        }
    }
    class NexoPaymentData
    {
        public string Url { get; set; }
        public string SaleID
        {
            get
            {
                return deviceId(); 
            }           
        }
        public string POIID
        {
            get
            {
                return deviceId(); 
            }
        }
        /// <summary>
        /// ServiceId and TransactionId both take the time of day to the millisecond (HHmmssfff),
        /// and all three fields are fixed when the object is built.
        /// </summary>
        public string ServiceId = DateTime.Now.ToString("HHmmssfff");
        /// <summary>
        /// Each initializer reads the clock separately, so across a millisecond boundary these
        /// values can come from different instants.
        /// </summary>
        public int TransactionId = int.Parse(DateTime.Now.ToString("HHmmssfff"));
        /// <summary>
        /// The "s" format gives local time as yyyy-MM-ddTHH:mm:ss with no offset, for example
        /// 2000-01-01T14:03:27.
        /// </summary>
        public string Timestamp = DateTime.Now.ToString("s");
        public string Amount { get; set; }
        public string PaymentType
        {
            get
            {
                // "-12.50" gives Refund and "12.50" gives Normal; the check looks only at a
                // leading minus sign.
                if (Amount.StartsWith("-"))
                {
                    return "Refund";
                }
                    else
                {
                    return "Normal";
                }

            }
        }
        /// <summary>
        /// Each read of SaleID or POIID runs a new WMI query, whose searcher and results are
        /// released at once. Only the first processor's id is used, and the result is an empty
        /// string when the query returns none.
        /// </summary>
        private string deviceId()
        {
            using (System.Management.ManagementObjectSearcher  mbs = new System.Management.ManagementObjectSearcher("Select ProcessorId From Win32_processor"))
            using (System.Management.ManagementObjectCollection mbsList = mbs.Get())
            {
                string id = "";
                // The loop exits after the first result, so on a multi-processor machine only the
                // first id returned is used.
                foreach (System.Management.ManagementObject mo in mbsList)
                {
                    id = mo["ProcessorId"].ToString();
                    break;
                }
                return id;
            }
        }
    }
}
