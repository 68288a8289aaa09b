/*
 * Forwards an XML document to the local REST server by POST, choosing the endpoint from the
 * hardware request that XmlHandler finds in the body. The constructor stores the XML, and Execute
 * classifies it, picks a resource path and sends it; the server's reply is not read.
 */
using System;
using RestSharp;

namespace eKasaRestServer 
{
    class RestAPIClient
    {
        /// <summary>
        /// Static, so every instance shares it; each constructor call sets it to true.
        /// </summary>
        public static Boolean useResponseToPohoda;
        private string xmlBody { get; set; }

        /// <summary>
        /// The base address is built when the instance is created, so an IP change reaches only
        /// clients constructed afterwards; the port is the server's fixed PORT.
        /// </summary>
        private RestClient client = new RestClient(Program.PROTOCOL + Main.getIP() + ":" + Program.PORT);

        public RestAPIClient(string xml)
        {
            xmlBody = xml;
            useResponseToPohoda = true;
        }

        public void Execute()
        {
            // The general path is used when the request type matches none of the cases below; the
            // tested values all differ, so at most one branch replaces it.
            string resource = Program.PATH;
            var handler = new XmlHandler();
            string hardwareRequest = handler.CheckForHardwareRequest(xmlBody);

            if (hardwareRequest.Equals("PRINT_TICKET_COPY"))
            {
                resource = Program.POHODA_LAST_RECEIPT_PATH;
            }

            if (hardwareRequest.Equals("PRINT_REPORT_X"))
            {
                resource = Program.POHODA_REPORT_X_PATH;
            }

            if (hardwareRequest.Equals("PRINT_REPORT_Z"))
            {
                resource = Program.POHODA_REPORT_X_PATH;
            }

            if (hardwareRequest.Equals("CONNECTION_TEST"))
            {
                resource = Program.POHODA_CONNECTION_TEST_PATH;
            }

            if (hardwareRequest.Equals("SEND_OFFLINE_RECEIPTS"))
            {
                resource = Program.POHODA_SEND_OFFLINE_PATH;
            }

            if (hardwareRequest.Equals("OPEN_DRAWER"))
            {
                resource = Program.POHODA_OPEN_DRAWER_PATH;
            }

            // Returns before any request is built, so nothing is posted for this type.
            if (hardwareRequest.Equals("DISPLAY_TEXT"))
            {
                return;
            }

            if (hardwareRequest.Equals("ERROR"))
            {
                // The received XML is dropped, and the literal text ERROR is posted to the general
                // path instead.
                xmlBody = "ERROR";
            }

            RestRequest request = new RestRequest(resource, Method.POST);
            request.AddHeader("Content-Type", "application/xml; charset=utf-8");
            request.AddParameter("application/xml", xmlBody, ParameterType.RequestBody);
            client.Execute(request);
        }

        ~RestAPIClient()
        {
            xmlBody = string.Empty;
        }
    }
}
