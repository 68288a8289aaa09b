/*
 * Holds a SOAP response from the web service. parseXml scans the whole text once with a
 * forward-only reader. It keeps the header identifiers, receipt id, body id, fault code and text,
 * description, validation errors and the embedded security token, and it cuts out the raw env:Body
 * markup. Validate reuses the stored text and token to check the XML signature, so it only makes
 * sense after parsing. The response code, raw data and error message are not parsed; callers set
 * them through the setters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace PrireTia.WebClient
{
    public class ResponseMessage
    {

        private string processDate;
        private string requestUuid;
        private string uuid;
        private string receiptId;
        private string bodyId;
        private string ekasaErrorCode;
        private string text;
        private string description;
        /// <summary>
        /// Collects every ValidationError in document order. getValidationErrors returns this same
        /// list instance.
        /// </summary>
        List<string> validationErrors = new List<string>();
        private string body;

        /// <summary>
        /// These three are filled only through their setters, never by parseXml.
        /// </summary>
        private int responseCode;
        private string responseData;
        private string responseErrorMessage;

        /// <summary>
        /// Base64 text of the certificate taken from BinarySecurityToken, and empty until a
        /// response containing that element is parsed.
        /// </summary>
        string binarySecurityToken = string.Empty;
        string xmlContent = string.Empty;

        public ResponseMessage() { }

        
        /// <summary>
        /// Parses immediately, so a malformed response makes the constructor throw.
        /// </summary>
        public ResponseMessage(string xml)
        {
            this.parseXml(xml);
        }

        public void parseXml(string xml)
        {
           
            try
            {
                // Kept for Validate, which reloads the full text into a DOM.
                xmlContent = xml;
                // Runs inside the try, so a response lacking the literal env:Body start or end tag
                // fails with the same wrapped parse error.
                cutBody(xml);

                using (StringReader sr = new StringReader(xml))
                {
                    using (XmlTextReader reader = new XmlTextReader(sr))
                    {
                        // With no resolver, external resources referenced by the response are not
                        // fetched.
                        reader.XmlResolver = null;
                        reader.WhitespaceHandling = WhitespaceHandling.None;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Matching uses only the local name, so the prefix does not
                                // matter. A name that occurs more than once keeps its last value,
                                // except ValidationError, which collects every occurrence.
                                switch (reader.LocalName)
                                {
                                    case "Header":
                                        processDate = reader.GetAttribute("ProcessDate");
                                        requestUuid = reader.GetAttribute("RequestUuid");
                                        uuid = reader.GetAttribute("Uuid");
                                        break;

                                    case "ReceiptData":

                                        receiptId = reader.GetAttribute("Id");
                                        break;

                                    case "Body":
                                        bodyId = reader.GetAttribute("Id");
                                        break;

                                    case "Fault":
                                        // The attribute is looked up unprefixed first, then by its
                                        // ek-prefixed qualified name.
                                        ekasaErrorCode = reader.GetAttribute("EkasaErrorCode") ?? reader.GetAttribute("ek:EkasaErrorCode");
                                        break;

                                    case "Text":
                                        // Steps onto the element's content node to read its value.
                                        // An empty element leaves the reader on its end tag, whose
                                        // value is an empty string.
                                        reader.Read();
                                        text = reader.Value;
                                        break;

                                    case "Description":
                                        reader.Read();
                                        description = reader.Value;
                                        break;

                                    case "ValidationError":
                                        reader.Read();
                                        validationErrors.Add(reader.Value);
                                        break;

                                    case "BinarySecurityToken":
                                        reader.Read();
                                        binarySecurityToken = reader.Value;
                                        break;
                                }
                            }
                        }
                    }
                }
            }catch (Exception ex)
            {
                // Every parse failure is rethrown as OutputParseError, carrying the original
                // exception and the raw XML.
                throw new PrireTiaWebClientException(PrireTiaErrorCode.WebClient.OutputParseError, ex.Message, ex, xml);
            }

        }

        /// <summary>
        /// Checks the first ds:Signature against the certificate carried in the response itself and
        /// that certificate's chain; any failure, including a missing token or signature, returns
        /// false.
        /// </summary>
        public bool Validate()
        {
            try
            {
                XmlDocument MyXmlDoc = new XmlDocument();
                // Whitespace is preserved because signature digests cover the exact text;
                // normalizing it would break verification.
                MyXmlDoc.XmlResolver = null;
                MyXmlDoc.PreserveWhitespace = true;
                MyXmlDoc.LoadXml(xmlContent);
            
                // An empty or malformed token makes this throw, which the catch turns into false.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(binarySecurityToken));
                // Matched by the literal qualified name, so the signature element must use the ds
                // prefix.
                XmlNodeList nodeList = MyXmlDoc.GetElementsByTagName("ds:Signature");
                SignedXml signedXml = new SignedXml(MyXmlDoc);
                signedXml.LoadXml((XmlElement)nodeList[0]);
                // The false argument checks the certificate chain as well as the signature value.
                bool isValid = signedXml.CheckSignature(cert, false);
                return isValid;
            }
            catch (Exception) 
            { 
                return false; 
            }
        }

        #region -- Get Set metody --

        /// <summary>
        /// Takes the raw text from '&lt;env:Body' through the closing tag; 11 is the length of
        /// '&lt;/env:Body&gt;', so the end tag is included. Only the env prefix is recognized.
        /// </summary>
        private void cutBody(string xml)
        {
            int posStart = xml.IndexOf("<env:Body");
            int posEnd = xml.IndexOf("</env:Body>");
            body = xml.Substring(posStart, posEnd - posStart + 11);
        }

        public string getReceiptId()
        {
            return receiptId;
        }

        public string getDescription()
        {
            return description;
        }

        public string getText()
        {
            return text;
        }

        public string getEkasaErrorCode()
        {
            return ekasaErrorCode;
        }

        public string getBody()
        {
            return body;
        }

        public int getResponseCode()
        {
            return responseCode;
        }

        public void setResponseCode(int responseCode)
        {
            this.responseCode = responseCode;
        }

        public string getResponseData()
        {
            return this.responseData;
        }

        public void setResponseData(string responseData)
        {
            this.responseData = responseData;
        }

        public List<string> getValidationErrors()
        {
            return validationErrors;
        }

        public string getResponseErrorMessage()
        {
            return responseErrorMessage;
        }

        public void setResponseErrorMessage(string responseErrorMessage)
        {
            this.responseErrorMessage = responseErrorMessage;
        }
        #endregion
    }
}
