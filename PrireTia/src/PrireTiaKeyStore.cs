/*
 * Loads a cash register's certificate and private key from an XML wrapper around base64 PKCS#12
 * data, and signs with them. LoadFromXml picks the certificate, and every later call uses it. PKP
 * is an RSA SHA-256 PKCS#1 v1.5 signature in base64, and OKP is a grouped SHA-1 hash of the
 * decoded PKP. The token, digest and signature helpers produce further base64 values.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace PrireTia
{
    /// <summary>
    /// Autentifikačné údaje pokladnice: certifikát s privátnym kľúčom z eu:AuthData (PKCS#12).
    /// </summary>
    public class PrireTiaKeyStore
    {
        private X509Certificate2 certificate;

        public string DIC { get; private set; }

        public string CashRegisterCode { get; private set; }

        public DateTime ExpirationDate { get; private set; }

        /// <summary>
        /// Reads eu:AuthData (KeyStoreType, Data, CertificateAlias). The alias is the cash register
        /// code (DKP); the DIC is the O= part of the certificate's subject.
        /// </summary>
        public static PrireTiaKeyStore LoadFromXml(string xml, string password)
        {
            XmlDocument doc = new XmlDocument();
            // No external resources are resolved when the XML is loaded.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            // Elements are matched by local name anywhere in the document, so namespace prefixes
            // do not matter. A missing element yields an empty string.
            string data = ElementText(doc, "Data");
            string alias = ElementText(doc, "CertificateAlias");

            X509Certificate2Collection certificates = new X509Certificate2Collection();
            // Exportable lets the imported private key be exported later.
            certificates.Import(Convert.FromBase64String(data), password, X509KeyStorageFlags.Exportable);

            // Prefers a certificate with a private key whose friendly name equals the alias.
            // Otherwise it takes the first certificate that has a private key.
            X509Certificate2 cert = certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey && c.FriendlyName == alias)
                                 ?? certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
            if (cert == null)
            {
                throw new PrireTiaException((int)PrireTiaErrorCode.Init.CriticalError, "Autentifikačné údaje neobsahujú privátny kľúč");
            }

            // DIC is null when the subject has no O= part.
            return new PrireTiaKeyStore
            {
                certificate = cert,
                CashRegisterCode = alias,
                DIC = SubjectPart(cert.Subject, "O"),
                ExpirationDate = cert.NotAfter
            };
        }

        private static string ElementText(XmlDocument doc, string localName)
        {
            XmlNode node = doc.SelectSingleNode("//*[local-name()='" + localName + "']");
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        private static string SubjectPart(string subject, string key)
        {
            foreach (string part in subject.Split(','))
            {
                // Splitting into at most two parts keeps any '=' inside the value, so "CN=Shop,
                // O=Example" with key "O" returns "Example".
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                {
                    return pair[1].Trim();
                }
            }
            return null;
        }

        private string Sign(string text)
        {
            // GetRSAPrivateKey returns a new RSA object, which is disposed after each signature.
            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        public string ComputePKP(string input)
        {
            return Sign(input);
        }

        /// <summary>
        /// SHA-1 of the PKP bytes in hex, in five groups of eight joined by '-'.
        /// </summary>
        public string ComputeOKP(string pkpBase64)
        {
            using (SHA1 sha = SHA1.Create())
            {
                string hex = string.Concat(sha.ComputeHash(Convert.FromBase64String(pkpBase64)).Select(b => b.ToString("x2")));
                // SHA-1 yields 20 bytes, which are 40 hex characters, so five groups of eight
                // cover them exactly.
                return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 8, 8)));
            }
        }

        public string CreateSecToken()
        {
            // RawData is the certificate's DER encoding, returned as base64.
            return Convert.ToBase64String(certificate.RawData);
        }

        public string CreateSignatureValue(string signedInfo)
        {
            return Sign(signedInfo);
        }

        /// <summary>
        /// Static because it needs no key, only the UTF-8 bytes of the body.
        /// </summary>
        public static string CreateDigestValue(string body)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(body)));
            }
        }
    }
}
