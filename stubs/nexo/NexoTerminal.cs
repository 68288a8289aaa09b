// Stand-in for the Nexo card payment terminal (REST/JSON, nexo SaleToPOI messages).
//   mono NexoTerminal.exe PORT [DECLINED_AMOUNT ...]     listens on http://127.0.0.1:PORT/
// With NEXO_AUTH=user:password set, a request without that Basic login is answered 401.
// A SaleToPOIRequest with a PaymentRequest is answered with a SaleToPOIResponse: Result
// "Success" for a normal payment or a refund (negative amount), with the terminal's own
// transaction id and sequence number, a masked card number, the card application, its AID and an
// authorisation code. Its rule for declining: an amount given on the command line (e.g. 13.13)
// is answered with Result "Failure" (ErrorCondition "Refusal"). The sale's transaction id is
// echoed in SaleData, as nexo does.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NexoTerminal
{
    static class Program
    {
        static int sequence;

        static void Main(string[] args)
        {
            decimal[] declined = args.Skip(1).Select(a => decimal.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            string login = Environment.GetEnvironmentVariable("NEXO_AUTH");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Nexo terminal stand-in on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string reply;
                try
                {
                    if (login != null && context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login)))
                        throw new UnauthorizedAccessException("Nesprávne prihlasovacie údaje");
                    reply = Pay(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(), declined).ToString();
                }
                catch (Exception ex)
                {
                    status = ex is UnauthorizedAccessException ? 401 : 400;
                    reply = new JObject(new JProperty("error", ex.Message)).ToString();
                }

                Console.WriteLine("{0} {1}", status, reply.Length);
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static JObject Pay(string body, decimal[] declined)
        {
            JToken message = JObject.Parse(body);
            JToken request = message["SaleToPOIRequest"];
            JToken payment = request["PaymentRequest"];
            decimal amount = decimal.Parse((string)payment["PaymentTransaction"]["AmountsReq"]["RequestedAmount"], CultureInfo.InvariantCulture);
            bool success = !declined.Contains(Math.Abs(amount));
            string transactionId = DateTime.Now.ToString("yyMMddHHmmss") + (++sequence).ToString("D4");

            JObject header = (JObject)request["MessageHeader"].DeepClone();
            header["MessageType"] = "Response";

            JObject response = new JObject(
                new JProperty("Result", success ? "Success" : "Failure"));
            if (!success)
            {
                response.Add("ErrorCondition", "Refusal");
                response.Add("AdditionalResponse", "Transakcia zamietnutá");
            }

            JObject paymentResponse = new JObject(
                new JProperty("Response", response),
                new JProperty("SaleData", payment["SaleData"].DeepClone()),
                new JProperty("POIData", new JObject(new JProperty("POITransactionID", new JObject(
                    new JProperty("TransactionID", transactionId), new JProperty("TimeStamp", DateTime.Now.ToString("s")))))));
            if (success)
            {
                paymentResponse.Add("PaymentResult", new JObject(
                    new JProperty("PaymentType", amount < 0 ? "Refund" : "Normal"),
                    new JProperty("AmountsResp", new JObject(new JProperty("AuthorizedAmount", Math.Abs(amount)), new JProperty("Currency", "EUR"))),
                    new JProperty("PaymentInstrumentData", new JObject(new JProperty("CardData", new JObject(new JProperty("MaskedPan", "541333******0019"))))),
                    new JProperty("ProprietaryTags", new JObject(
                        new JProperty("ApplicationName", "MASTERCARD"),
                        new JProperty("Aid", "A0000000041010"),
                        new JProperty("AuthorizationCode", ((transactionId.GetHashCode() & 0x7FFFFFFF) % 1000000).ToString("D6")),
                        new JProperty("SequenceNumber", sequence.ToString("D6"))))));
            }

            return new JObject(new JProperty("SaleToPOIResponse", new JObject(
                new JProperty("MessageHeader", header),
                new JProperty("PaymentResponse", paymentResponse))));
        }
    }
}
