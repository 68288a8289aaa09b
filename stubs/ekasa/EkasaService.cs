// Stand-in for the state eKasa SOAP web service (registration of receipts and locations).
//   mono EkasaService.exe PORT        listens on http://127.0.0.1:PORT/ (any path)
// A request must be a SOAP envelope whose WS-Security header signs the Body: the Body's SHA-256
// digest (exclusive c14n) must match the Reference, and the RSA-SHA256 signature over the
// canonical SignedInfo must verify with the certificate in the BinarySecurityToken.
// RegisterReceiptRequest gets a receipt id O-<32 hex>, RegisterLocationRequest a header only;
// both echo the request's Uuid. Anything else gets HTTP 400 with a SOAP fault:
//   EkasaErrorCode -1 (unreadable request), -14 (digest or signature invalid).
// The files of a test cash register are issued by issue.sh next to this program.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace EkasaService
{
    static class Program
    {
        const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        const string Ekasa = "http://financnasprava.sk/ekasa/schema/v2";
        const string Dsig = "http://www.w3.org/2000/09/xmldsig#";
        const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("eKasa stand-in on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int status = 200;
                string reply;
                try
                {
                    reply = Register(request);
                }
                catch (FaultException ex)
                {
                    status = 400;
                    reply = Fault(ex.Code, ex.Message);
                }
                catch (Exception ex)
                {
                    status = 400;
                    reply = Fault(-1, "Požiadavku nie je možné spracovať: " + ex.Message);
                }

                Console.WriteLine("{0} {1}", status, context.Request.Url.AbsolutePath);
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/soap+xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        class FaultException : Exception
        {
            public readonly int Code;

            public FaultException(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        static string Register(string request)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(request);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", Soap);
            ns.AddNamespace("ds", Dsig);
            ns.AddNamespace("wsse", Wsse);
            ns.AddNamespace("ekasa", Ekasa);

            XmlElement body = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body", ns);
            XmlElement signedInfo = (XmlElement)doc.SelectSingleNode("//ds:Signature/ds:SignedInfo", ns);
            string digest = doc.SelectSingleNode("//ds:Reference/ds:DigestValue", ns).InnerText;
            string signature = doc.SelectSingleNode("//ds:Signature/ds:SignatureValue", ns).InnerText;
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(doc.SelectSingleNode("//wsse:BinarySecurityToken", ns).InnerText));

            using (SHA256 sha = SHA256.Create())
            {
                if (Convert.ToBase64String(sha.ComputeHash(Canonical(body))) != digest)
                    throw new FaultException(-14, "Neplatný odtlačok tela správy");
            }

            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                if (!rsa.VerifyData(Canonical(signedInfo), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new FaultException(-14, "Neplatný podpis správy");
            }

            XmlElement operation = (XmlElement)body.SelectSingleNode("ekasa:*", ns);
            string uuid = ((XmlElement)operation.SelectSingleNode("ekasa:Header", ns)).GetAttribute("Uuid");
            string header = string.Format("<ekasa:Header ProcessDate=\"{0:yyyy-MM-ddTHH:mm:ss}+01:00\" RequestUuid=\"{1}\" Uuid=\"{2}\"/>", DateTime.Now, uuid, Guid.NewGuid());

            switch (operation.LocalName)
            {
                case "RegisterReceiptRequest":
                    return Envelope("<ekasa:RegisterReceiptResponse xmlns:ekasa=\"" + Ekasa + "\">" + header +
                                    "<ekasa:ReceiptData Id=\"O-" + Guid.NewGuid().ToString("N").ToUpperInvariant() + "\"/></ekasa:RegisterReceiptResponse>");
                case "RegisterLocationRequest":
                    return Envelope("<ekasa:RegisterLocationResponse xmlns:ekasa=\"" + Ekasa + "\">" + header + "</ekasa:RegisterLocationResponse>");
                default:
                    throw new FaultException(-1, "Neznáma operácia " + operation.LocalName);
            }
        }

        /// <summary>
        /// Exclusive canonical form of an element, with the soapenv prefix kept as the signer
        /// declares it.
        /// </summary>
        static byte[] Canonical(XmlElement element)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.AppendChild(doc.ImportNode(element, true));
            XmlDsigExcC14NTransform transform = new XmlDsigExcC14NTransform(false, "soapenv");
            transform.LoadInput(doc);
            using (MemoryStream output = new MemoryStream())
            {
                ((Stream)transform.GetOutput(typeof(Stream))).CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// The ekasa namespace is declared inside the Body and env only on the Envelope.
        /// </summary>
        static string Envelope(string content)
        {
            return "<env:Envelope xmlns:env=\"" + Soap + "\"><env:Header/><env:Body>" + content + "</env:Body></env:Envelope>";
        }

        static string Fault(int code, string text)
        {
            return Envelope("<env:Fault EkasaErrorCode=\"" + code + "\"><env:Code><env:Value>env:Sender</env:Value></env:Code>" +
                            "<env:Reason><env:Text xml:lang=\"sk\">" + Escape(text) + "</env:Text></env:Reason>" +
                            "<env:Detail><Description>" + Escape(text) + "</Description><ValidationError>" + code + "</ValidationError></env:Detail></env:Fault>");
        }

        static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}
