/*
 * Exposes the fiscal printer as Grapevine REST routes under /ekasa/v1. The POST routes register a
 * receipt, reprint the last one, print today's overview, answer a connection test, resend unsent
 * receipts and open the cash drawer. GET on the same paths returns fixed XML telling the caller to
 * use POST. Most POST handlers build a PrireTiaDriver, call Init(true, false), run one operation
 * and store the request details in static fields that every request overwrites. They map the
 * driver's status code to an HTTP status through XmlHandler.ParseErrorCode. When
 * RestAPIClient.useResponseToPohoda is set, the handler clears it and writes the result through
 * XmlHandler for Pohoda, so that mode covers one request only.
 */
using System;
using Grapevine.Core.Server.Attributes;
using Grapevine.Core.Interfaces.Server;
using Grapevine.Core.Log;
using Grapevine.Core.Shared;
using System.Text;
using System.Windows.Forms;
using PrireTia;
using Grapevine.Core.Server;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using PrireTia.CHDU;

namespace eKasaRestServer
{
    [RestResource(BasePath = "/ekasa/v1")]
    class Resource
    {
        /// <summary>
        /// These static fields record the most recent request for the whole process: caller
        /// address, time as dd.MM.yyyy HH:mm:ss, status code, status text and raw payload. Each
        /// POST handler overwrites them, except ConnectionTest's early paths, which have none.
        /// </summary>
        public static string addr = string.Empty;
        public static string datetime = string.Empty;
        public static int statusCode = 0;
        public static string statusText = string.Empty;
        public static string payload = string.Empty;
        /// <summary>
        /// Only MainData sets this, to a Slovak connected or not-connected text.
        /// </summary>
        public static string printerStatus = string.Empty;

        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.POST, PathInfo = "/receipts")]
        public IHttpContext MainData(IHttpContext context)
        {
            // An empty payload only raises a warning box; processing still continues.
            if (context.Request.Payload.Length == 0)
            {
                MessageBox.Show("Neboli prijaté žiadne dáta !", "No Payload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            DateTime currentTime = DateTime.Now;
            // The request is logged before any validation, so rejected payloads are also recorded.
            new ProgramLog(context.Request.RemoteEndPoint.Address.ToString(), currentTime.ToString("dd.MM.yyyy HH:mm:ss"), String.Format("XML:\n{0}", context.Request.Payload), LogType.RequestLog);
            // A payload equal to exactly "ERROR" is answered as forbidden characters with 406, and
            // the error result is passed to Pohoda under the current UuidValue.
            if (context.Request.Payload.Equals("ERROR"))
            {
                XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, HttpStatusCode.NOT_ACCEPTABLE.ToInteger());
                addr = context.Request.RemoteEndPoint.Address.ToString();
                datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
                statusCode = HttpStatusCode.NOT_ACCEPTABLE.ToInteger();
                statusText = "Zakázané znaky";
                payload = context.Request.Payload;
                context.Response.StatusCode = HttpStatusCode.NOT_ACCEPTABLE;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.TEXT_XML;
                context.Response.SendResponse("<error>XML nie je možné prečítať !\nObsahuje zakázane znaky !</error>");
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return context;
            }
            var hd = new PrireTiaDriver();
            hd.Init(true, false);
            XmlHandler handler = new XmlHandler(context.Request.Payload);
            // ReadXML must run before InvalidCharsFound and UuidValue are read below.
            if (!handler.ReadXML())
            {
                context.Response.StatusCode = HttpStatusCode.INTERNAL_SERVER_ERROR;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.TEXT_XML;
                context.Response.SendResponse("<error>Error while reading XML !</error>");
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return context;
            }
            // This is the same 406 outcome as the ERROR payload, but it is reached after a
            // successful parse.
            if (XmlHandler.InvalidCharsFound)
            {
                XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, HttpStatusCode.NOT_ACCEPTABLE.ToInteger());
                addr = context.Request.RemoteEndPoint.Address.ToString();
                datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
                statusCode = HttpStatusCode.NOT_ACCEPTABLE.ToInteger();
                statusText = "Zakázané znaky";
                payload = context.Request.Payload;
                context.Response.StatusCode = HttpStatusCode.NOT_ACCEPTABLE;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.TEXT_XML;
                context.Response.SendResponse("<error>V názve položky sa vyskytujú zakázané znaky !</error>");
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return context;
            }
            try
            {
                // Both branches below treat a printer that is not ready and an exception from the
                // check as the same failure. They send 500 and report code 1 to Pohoda, but only
                // the not-ready branch also shows a message box.
                if (PrireTia.PrireTia.ChduDriver.IsPrinterReady())
                {
                    printerStatus = "Pripojené";
                }
                else
                {
                    printerStatus = "Nepripojené";
                    XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, 1);
                    context.Response.StatusCode = HttpStatusCode.INTERNAL_SERVER_ERROR;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = ContentType.TEXT_XML;
                    context.Response.SendResponse("<error>Nie je pripojená tlačiareň !</error>");
                    MessageBox.Show("Nie je pripojená tlačiareň !", "Tlač dokladu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    hd.statusCode = HttpStatusCode.INTERNAL_SERVER_ERROR.ToInteger();
                    hd.statusMsg = "Nepripojená tlačiareň";
                    PrireTia.PrireTia.ChduDriver.StopDevice();
                    return context;
                }
            }
            catch (Exception)
            {
                printerStatus = "Nepripojené";
                XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, 1);
                context.Response.StatusCode = HttpStatusCode.INTERNAL_SERVER_ERROR;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.TEXT_XML;
                context.Response.SendResponse("<error>Nie je pripojená tlačiareň !</error>");
                hd.statusCode = HttpStatusCode.INTERNAL_SERVER_ERROR.ToInteger();
                hd.statusMsg = "Nepripojená tlačiareň";
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return context;
            }
            String responseContent = String.Empty;
            // The receipt is built and executed only when NexoPayment returns true. Otherwise
            // responseContent stays empty and the reply is built from whatever status hd already
            // holds.
            if (hd.NexoPayment())
            {
                responseContent = handler.BuildXML();
                hd.setXML(responseContent);
                hd.Execute();
            }
            addr = context.Request.RemoteEndPoint.Address.ToString();
            datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
            statusCode = hd.statusCode;
            statusText = hd.statusMsg;
            payload = context.Request.Payload;
            Console.WriteLine(responseContent);
            Console.WriteLine(hd.statusCode);
            // The driver's status code becomes the HTTP status. The cast expects ParseErrorCode to
            // return a value that is a valid HttpStatusCode.
            context.Response.StatusCode = (HttpStatusCode)XmlHandler.ParseErrorCode(hd.statusCode);
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = ContentType.TEXT_XML;
            // Success means statusMsg is exactly "OK". Any other text is sent back as the body,
            // unchanged, under the text/xml content type.
            if (hd.statusMsg.Equals("OK"))
            {
                // In Pohoda mode the flag is cleared first, so the next request goes back to
                // direct replies. The receipt result with UID and OKP goes to Pohoda, and the HTTP
                // caller gets only a generic acknowledgement.
                if (RestAPIClient.useResponseToPohoda)
                {
                    RestAPIClient.useResponseToPohoda = false;
                    handler.CreateResponseToPohoda(XmlHandler.UuidValue, PrireTiaDriver.UID, PrireTiaDriver.OKP, hd.statusCode);
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
                else
                {
                    // In direct mode the body carries the receipt result built from UID and OKP.
                    context.Response.SendResponse(handler.CreateResponse(PrireTiaDriver.UID, PrireTiaDriver.OKP));
                }
                
            }
            else
            {
                context.Response.SendResponse(hd.statusMsg);
            }
            return context;
        }
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.POST, PathInfo = "/receipts/print/last")]
        public IHttpContext PrintLast(IHttpContext context)
        {
            if (context.Request.Payload.Length == 0)
            {
                MessageBox.Show("Neboli prijaté žiadne dáta !", "No Payload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            var hd = new PrireTiaDriver();
            hd.Init(true, false);
            CHDUState state = PrireTia.PrireTia.ChduDriver.GetStatus(CHDUCheckOptions.All, DateTime.Now);
            hd.PrintCopy(state.LastReceiptNumber, state.LastReceiptDate.Year, state.LastReceiptDate.Month);
            DateTime currentTime = DateTime.Now;
            addr = context.Request.RemoteEndPoint.Address.ToString();
            datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
            statusCode = hd.statusCode;
            statusText = hd.statusMsg;
            payload = context.Request.Payload;
            context.Response.StatusCode = (HttpStatusCode)XmlHandler.ParseErrorCode(hd.statusCode);
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = ContentType.TEXT_XML;
            // Both success branches send the same acknowledgement; they differ only in whether the
            // hardware result is also passed to Pohoda.
            if (hd.statusMsg.Equals("OK"))
            {
                if (RestAPIClient.useResponseToPohoda)
                {
                    RestAPIClient.useResponseToPohoda = false;
                    XmlHandler.CreateHardwareResponseToPohoda(XmlHandler.UuidValue, hd.statusCode);
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
                else
                {
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
            }

            else
            {
                context.Response.SendResponse(hd.statusMsg);
            }

            return context;
        }

        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.POST, PathInfo = "/reports/print/today")]
        public IHttpContext PrintOverview(IHttpContext context)
        {
            if (context.Request.Payload.Length == 0)
            {
                MessageBox.Show("Neboli prijaté žiadne dáta !", "No Payload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            DateTime current = DateTime.Now;
            var receipts = new Receipts("");
            receipts.FilterGrid("date LIKE '" + current.ToString("dd.MM.yyyy") + "%'");
            // These keys are the names BuildOverviewReceipt receives for each total.
            Dictionary<string, double> data = new Dictionary<string, double>
            {
                { "obrat", Receipts.obratAmount },
                { "vklady", Receipts.vkladyAmount },
                { "vybery", Receipts.vyberyAmount },
                { "paycash", Receipts.sumPaycash },
                { "paycard", Receipts.sumPaycard },
                { "paystr", Receipts.sumPaystr },
                { "paycashinvoice", Receipts.sumPaycashInvoice },
                { "paycardinvoice", Receipts.sumPaycardInvoice },
                { "invoices", Receipts.invoicesAmount },
                { "taxbasebasic", Receipts.sumTaxBaseBasic },
                { "taxbasereduced", Receipts.sumTaxBaseReduced },
                { "basicvatamount", Receipts.sumBasicVatAmount },
                { "reducedvatamount", Receipts.sumReducedVatAmount },
                { "taxfreeamount", Receipts.sumTaxFreeAmount },
                { "rounding", Receipts.rounding }
            };
            // The period shown runs from Receipts.firstDate to Receipts.lastDate of the filtered
            // rows, not from midnight to now.
            String overview = XmlHandler.BuildOverviewReceipt("Denný prehľad", Receipts.firstDate, Receipts.lastDate, data, true);
            var hd = new PrireTiaDriver();
            hd.Init(true, false);
            hd.PrintText(overview);
            addr = context.Request.RemoteEndPoint.Address.ToString();
            datetime = current.ToString("dd.MM.yyyy HH:mm:ss");
            statusCode = hd.statusCode;
            statusText = hd.statusMsg;
            payload = context.Request.Payload;
            context.Response.StatusCode = (HttpStatusCode)XmlHandler.ParseErrorCode(hd.statusCode);
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = ContentType.TEXT_XML;
            if (hd.statusMsg.Equals("OK"))
            {
                if (RestAPIClient.useResponseToPohoda)
                {
                    RestAPIClient.useResponseToPohoda = false;
                    XmlHandler.CreateHardwareResponseToPohoda(XmlHandler.UuidValue, hd.statusCode);
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
                else
                {
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
            }

            else
            {
                context.Response.SendResponse(hd.statusMsg);
            }

            return context;
        }

        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.POST, PathInfo = "/connection/test")]
        public IHttpContext ConnectionTest(IHttpContext context)
        {
            if (context.Request.Payload.Length == 0)
            {
                MessageBox.Show("Neboli prijaté žiadne dáta !", "No Payload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            DateTime currentTime = DateTime.Now;
            addr = context.Request.RemoteEndPoint.Address.ToString();
            datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
            statusCode = HttpStatusCode.CREATED.ToInteger();
            statusText = "OK";
            payload = context.Request.Payload;
            context.Response.StatusCode = HttpStatusCode.CREATED;
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = ContentType.TEXT_XML;
            // The Pohoda result is written with 201, and the HTTP body is the same in both modes.
            if (RestAPIClient.useResponseToPohoda)
            {
                RestAPIClient.useResponseToPohoda = false;
                XmlHandler.CreateHardwareResponseToPohoda(XmlHandler.UuidValue, HttpStatusCode.CREATED.ToInteger());
            }
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>OK</data>\n" +
                                          "</response>");
            return context;
        }

        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.POST, PathInfo = "/receipts/send/offline")]
        public IHttpContext SendOfflineReceipts(IHttpContext context)
        {
            if (context.Request.Payload.Length == 0)
            {
                MessageBox.Show("Neboli prijaté žiadne dáta !", "No Payload", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            var hd = new PrireTiaDriver();
            hd.Init(true, false);
            hd.SendUnsent();
            MessageBox.Show("Doklady boli úspešne spracované", "Neodoslané doklady", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DateTime currentTime = DateTime.Now;
            addr = context.Request.RemoteEndPoint.Address.ToString();
            datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
            statusCode = hd.statusCode;
            statusText = hd.statusMsg;
            payload = context.Request.Payload;
            new ProgramLog(addr, datetime, String.Format("Status Code: {0}\n Status Msg: {1}\n XML:\n{2}", statusCode, statusText, payload), LogType.RequestLog);
            context.Response.StatusCode = (HttpStatusCode)XmlHandler.ParseErrorCode(hd.statusCode);
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = ContentType.TEXT_XML;
            if (hd.statusMsg.Equals("OK"))
            {
                if (RestAPIClient.useResponseToPohoda)
                {
                    RestAPIClient.useResponseToPohoda = false;
                    XmlHandler.CreateHardwareResponseToPohoda(XmlHandler.UuidValue, hd.statusCode);
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
                else
                {
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
            }
            else
            {
                context.Response.SendResponse(hd.statusMsg);
            }
            return context;
        }

        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.POST, PathInfo = "/drawer/open")]
        public IHttpContext OnOpenDrawer(IHttpContext context)
        {
            PrireTiaDriver hd = new PrireTiaDriver();
            hd.Init(true, false);
            hd.OpenDrawer();
            DateTime currentTime = DateTime.Now;
            addr = context.Request.RemoteEndPoint.Address.ToString();
            datetime = currentTime.ToString("dd.MM.yyyy HH:mm:ss");
            statusCode = hd.statusCode;
            statusText = hd.statusMsg;
            payload = context.Request.Payload;
            new ProgramLog(addr, datetime, String.Format("Status Code: {0}\n Status Msg: {1}\n XML:\n{2}", statusCode, statusText, payload), LogType.RequestLog);
            context.Response.StatusCode = (HttpStatusCode)XmlHandler.ParseErrorCode(hd.statusCode);
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentType = ContentType.TEXT_XML;
            if (hd.statusMsg.Equals("OK"))
            {
                if (RestAPIClient.useResponseToPohoda)
                {
                    RestAPIClient.useResponseToPohoda = false;
                    XmlHandler.CreateHardwareResponseToPohoda(XmlHandler.UuidValue, hd.statusCode);
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
                else
                {
                    context.Response.SendResponse("<response>\n" +
                                                  "<server>ELIO REST SERVER</server>\n" +
                                                  "<status>ACTIVE</status>\n" +
                                                  "<data>OK</data>\n" +
                                                  "</response>");
                }
            }
            else
            {
                context.Response.SendResponse(hd.statusMsg);
            }
            return context;
        }

        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "/receipts")]
        public IHttpContext OnGetData(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.NOT_FOUND;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>USE POST METHOD</data>\n" +
                                          "</response>");
            return context;
        }
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "/reports/print/today")]
        public IHttpContext OnGetReport(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BAD_REQUEST;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>USE POST METHOD</data>\n" +
                                          "</response>");
            return context;
        }
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "/receipts/print/last")]
        public IHttpContext OnGetCopy(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BAD_REQUEST;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>USE POST METHOD</data>\n" +
                                          "</response>");
            return context;
        }
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "/drawer/open")]
        public IHttpContext OnGetOpenDrawer(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BAD_REQUEST;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>USE POST METHOD</data>\n" +
                                          "</response>");
            return context;
        }
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "/receipts/send/offline")]
        public IHttpContext OnGetSendOffline(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BAD_REQUEST;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>USE POST METHOD</data>\n" +
                                          "</response>");
            return context;
        }
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "/connection/test")]
        public IHttpContext OnGetTest(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BAD_REQUEST;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>USE POST METHOD</data>\n" +
                                          "</response>");
            return context;
        }
        /// <summary>
        /// The empty PathInfo matches the base path /ekasa/v1 itself.
        /// </summary>
        [RestRoute(HttpMethod = Grapevine.Core.Shared.HttpMethod.GET, PathInfo = "")]
        public IHttpContext OnGetBase(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.NOT_FOUND;
            context.Response.ContentType = ContentType.TEXT_XML;
            context.Response.SendResponse("<response>\n" +
                                          "<server>ELIO REST SERVER</server>\n" +
                                          "<status>ACTIVE</status>\n" +
                                          "<data>NOT FOUND</data>\n" +
                                          "</response>");
            return context;
        }
    }
}
