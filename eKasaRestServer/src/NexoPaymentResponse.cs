/*
 * Holds a payment terminal's answer: the HTTP status and a success flag kept apart from the JSON
 * body, plus the SaleToPOIResponse tree. Its nested classes follow that JSON from PaymentResponse
 * down to the result text, the sale transaction ID, the proprietary tags and the masked card
 * number.
 */
using System.Net;

namespace eKasaRestServer
{
    /// <summary>
    /// Odpoveď platobného terminálu (nexo SaleToPOIResponse v JSON) a stav HTTP volania.
    /// </summary>
    class NexoPaymentResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Separate from StatusCode, so a reply can carry an HTTP status and still be marked as not
        /// successful.
        /// </summary>
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// Null until set, like every nested object below it, so a path such as
        /// SaleToPOIResponse.PaymentResponse.Response.Result needs a null check at each step.
        /// </summary>
        public ResponseRoot SaleToPOIResponse { get; set; }

        public class ResponseRoot
        {
            public Payment PaymentResponse { get; set; }
        }

        public class Payment
        {
            public PaymentResponseResult Response { get; set; }

            public Sale SaleData { get; set; }

            public Result PaymentResult { get; set; }
        }

        public class PaymentResponseResult
        {
            public string Result { get; set; }
        }

        public class Sale
        {
            public TransactionIdentification SaleTransactionID { get; set; }
        }

        public class TransactionIdentification
        {
            public string TransactionID { get; set; }
        }

        public class Result
        {
            public Tags ProprietaryTags { get; set; }

            public InstrumentData PaymentInstrumentData { get; set; }
        }

        public class Tags
        {
            public string ApplicationName { get; set; }

            public string Aid { get; set; }

            public string AuthorizationCode { get; set; }

            public string SequenceNumber { get; set; }
        }

        public class InstrumentData
        {
            public Card CardData { get; set; }
        }

        public class Card
        {
            public string MaskedPan { get; set; }
        }
    }
}
