/*
 * A test fixture that starts, per instance, an EkasaService.exe process on ServicePort and the
 * program's REST server on its configured host and port, with a Till behind them. Tests post
 * through Post, read the printer output through Printed, and stop or restart the service to test
 * offline handling. Dispose tears down the server, then the service if it still runs, then the
 * till.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Grapevine.Core.Server;

namespace Tests
{
    /// <summary>
    /// A till after its first run, with the eKasa service stand-in and the program's REST server.
    /// </summary>
    class Shop : IDisposable
    {
        /// <summary>
        /// This port is both the one in EKASA_URL and the one the service process is told to listen
        /// on.
        /// </summary>
        public const int ServicePort = 18090;
        public readonly Till Till = new Till();
        readonly RestServer server = new RestServer { Host = eKasaRestServer.Program.HOST, Port = eKasaRestServer.Program.PORT.ToString() };
        Process service;

        public Shop()
        {
            // EKASA_URL is set before the service and the server start, pointing at the local
            // service on ServicePort.
            Environment.SetEnvironmentVariable("EKASA_URL", "http://127.0.0.1:" + ServicePort + "/mdu/soap/services/v2");
            StartService();
            // References Resource so its assembly is loaded before server.Start.
            typeof(eKasaRestServer.Resource).ToString();
            server.Start();
        }

        public string Printed
        {
            // Returns the printer bytes from the till, decoded with code page 852 so the tests can
            // compare text.
            get { return Encoding.GetEncoding(852).GetString(Till.Chdu.Printed); }
        }

        public void ClearPrinted()
        {
            // Later reads of Printed then show only output made after this call.
            File.Delete(Till.Chdu.Print);
        }

        public void StartService()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EkasaService.exe");
            // Replaces the service field, so StopService and Dispose act on the newest process.
            service = Process.Start(new ProcessStartInfo("mono", exe + " " + ServicePort) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the first output line of the service before returning.
            service.StandardOutput.ReadLine();
        }

        public void StopService()
        {
            service.Kill();
            // WaitForExit makes sure the process is gone before a later StartService starts
            // another on the same port.
            service.WaitForExit();
        }

        /// <summary>
        /// Amount 7.00 = items 2.50 + 4.50 = payments HO 3.00 + KA 4.00. Each call gets a new
        /// Header Uuid, so a request is repeated only by reusing one returned string. itemName
        /// replaces only the first item's name.
        /// </summary>
        public static string Receipt(string itemName = "Chlieb,ks")
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<ekasa:RegisterReceiptRequest xmlns:ekasa=\"http://www.stormware.cz/schema/version_2/ekasa.xsd\">" +
                   "<ekasa:Header Uuid=\"" + Guid.NewGuid() + "\"/>" +
                   "<ekasa:ReceiptData ReceiptType=\"PD\" Amount=\"7.00\" ReceiptNumber=\"PR0001\" TaxBaseBasic=\"3.75\" BasicVatAmount=\"0.75\" TaxBaseReduced=\"2.27\" ReducedVatAmount=\"0.23\" TaxFreeAmount=\"0.00\" Vystavil=\"Jana\" Change=\"0.00\" Rounding=\"0.00\" StoreId=\"1\"><ekasa:Items>" +
                   "<ekasa:Item Name=\"" + itemName + "\" ItemType=\"K\" Quantity=\"2.000\" VatRate=\"10.00\" UnitPrice=\"1.25\" Price=\"2.50\" Code=\"8581234567890\" payVAT=\"true\"/>" +
                   "<ekasa:Item Name=\"Káva,ks\" ItemType=\"K\" Quantity=\"1.000\" VatRate=\"20.00\" UnitPrice=\"4.50\" Price=\"4.50\" Code=\"8580000000017\" payVAT=\"true\"/>" +
                   "</ekasa:Items><ekasa:Payments><ekasa:Payment PaymentType=\"HO\" Amount=\"3.00\"/><ekasa:Payment PaymentType=\"KA\" Amount=\"4.00\"/></ekasa:Payments>" +
                   "</ekasa:ReceiptData></ekasa:RegisterReceiptRequest>";
        }

        /// <summary>
        /// Posts to the program's REST server (a GET when body is null); returns the status code
        /// and the body.
        /// </summary>
        public Tuple<int, string> Post(string path, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + eKasaRestServer.Program.PORT + path);
            request.Timeout = 60000;
            // A null body leaves the default GET method.
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
                return Tuple.Create((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
        }

        public void Dispose()
        {
            server.Dispose();
            // After StopService the process has already exited, so it is not killed twice.
            if (!service.HasExited)
                StopService();
            Till.Dispose();
        }
    }
}
