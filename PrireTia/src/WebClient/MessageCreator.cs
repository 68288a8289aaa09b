/*
 * Builds signed SOAP 1.2 envelopes for two eKasa requests, receipt registration and location
 * registration, from a DataMessage. createXml first validates the message with checkValues. It
 * then stamps the message with a fresh UUID, a request date and new element ids, and serializes
 * either a receipt body or a location body. createHeader digests that exact body string, wraps the
 * digest in a SignedInfo block, has the key store sign it and emits a WS-Security header carrying
 * the token and signature. The key store must be supplied through setKeyStore before createXml,
 * and each createXml call overwrites the id fields and body.
 */
using System;
using System.Text;
using PrireTia.CHDU;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;

namespace PrireTia.WebClient
{
    public class MessageCreator
    {
        /// <summary>
        /// Supplies the security token, the signature over SignedInfo and, for receipts, the
        /// security codes. It stays null until setKeyStore is called, so createXml needs it set
        /// first.
        /// </summary>
        private PrireTiaKeyStore eKasaKeyStore;
        
        //id atributes with prefixes
        private string idBody;
        /// <summary>
        /// Token, signature, token-reference and key-info ids, each rebuilt from a prefix and a new
        /// GUID on every createXml call. idToken is also the target of the wsse:Reference URI, so
        /// the token element and its reference agree within one message.
        /// </summary>
        private string idToken;
        private string idSign;
        private string idSec;
        private string idKey;

        /** xml to send */
        public string body;
        
        /// <summary>
        /// Must run before createXml; the same key store is then reused for every later message
        /// built by this instance.
        /// </summary>
        public void setKeyStore(PrireTiaKeyStore eKasaKeyStore)
        {
            this.eKasaKeyStore = eKasaKeyStore;
        }

        /// <summary>
        /// Returns the complete envelope text, header then body. The step order matters because the
        /// body must carry idBody before the header can reference and digest it. A
        /// PrireTiaWebClientValidateInputException from checkValues is thrown before msg or any
        /// field of this instance is changed.
        /// </summary>
        public string createXml(DataMessage msg)
        {
            checkValues(msg);
            // Read after validation; true selects the location request and false produces a
            // receipt request.
            bool isLocation = msg.SpravaHlaseniaPolohy;
            // The software id sent in the Header is set here to a fixed string, replacing whatever
            // the caller put in msg.swId.
            msg.swId = "SW_ID_PLACEHOLDER";
            // A new UUID per call, so resending the same DataMessage still yields a distinct Uuid
            // header attribute.
            msg.uuid = System.Guid.NewGuid().ToString();
            // idBody becomes the body's wsu:Id and, through makeSignedInfo, the '#'-prefixed
            // Reference URI, which is how the signature points at the body.
            idBody = "id-" + System.Guid.NewGuid().ToString();
            idToken = "X509-" + System.Guid.NewGuid().ToString();
            idSign = "SIG-" + System.Guid.NewGuid().ToString();
            idSec = "STR-" + System.Guid.NewGuid().ToString();
            idKey = "KI-" + System.Guid.NewGuid().ToString();
            // Local time of the request; its normalized text goes into the Header RequestDate
            // attribute of either body.
            DateTime requestDateTime = DateTime.Now;
            msg.requestDate = MessageUtils.getDatetimeAsNormalizedString(requestDateTime);

            if (isLocation) 
            {
                body = createBodyLocation(msg);
            } else
            {
                // Runs only for receipts and before createBodyReceipt, which writes msg.pkp and
                // msg.okp into the ValidationCode element.
                msg.CreateSecurityCodes(eKasaKeyStore);
                body = createBodyReceipt(msg);
            }
            // The header is built from the finished body string, so body must not be altered after
            // this point or the digest inside SignedInfo no longer matches what is sent.
            string header = createHeader(body);
            // Plain concatenation: the header and body fragments are inserted as text inside the
            // envelope element, separated by newlines.
            return "<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\">\n" + header + "\n" + body + "\n</soapenv:Envelope>";
        }

        /// <summary>
        /// Returns the body from the last createXml call, or null before the first one.
        /// </summary>
        public string getBody()
        {
            return body;
        }

        /**
	     * Creates message body for registerReceiptRequest
	     * @param msg
	     * @return
	     */
        private string createBodyReceipt(DataMessage msg)
        {
            // Writes RegisterReceiptRequest through a StringWriter into str. The body declares its
            // own soapenv and wsu namespaces because this string is digested on its own, apart
            // from the envelope.
            StringBuilder str = new StringBuilder();
            XmlSerializer xmlStringSerializer = new XmlSerializer();
            // Disposing the writer leaves str intact, which is why str is read after the using
            // block.
            using (StringWriter writer = new System.IO.StringWriter(str))
            {
                xmlStringSerializer.setOutput(writer);
                xmlStringSerializer.startTag("soapenv:Body");
                xmlStringSerializer.attribute("xmlns:soapenv", "http://www.w3.org/2003/05/soap-envelope");
                xmlStringSerializer.attribute("xmlns:wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                xmlStringSerializer.attribute("wsu:Id", idBody);
                xmlStringSerializer.startTag("ekasa:RegisterReceiptRequest");
                xmlStringSerializer.attribute("xmlns:ekasa", "http://financnasprava.sk/ekasa/schema/v2");
                xmlStringSerializer.startTag("ekasa:Header");
                // The Header attributes match the location body except Exception, which only the
                // receipt header carries.
                xmlStringSerializer.attribute("Exception", msg.exception);
                xmlStringSerializer.attribute("RequestDate", msg.requestDate);
                xmlStringSerializer.attribute("SendingCount", msg.sendingCount.ToString());
                xmlStringSerializer.attribute("SwId", msg.swId);
                xmlStringSerializer.attribute("Uuid", msg.uuid);
                xmlStringSerializer.endTag("ekasa:Header");

                xmlStringSerializer.startTag("ekasa:ReceiptData");
                xmlStringSerializer.attribute("Amount", msg.amount);

                // The five VAT breakdown attributes are written only when non-empty. checkValues
                // forbids them for UF, VK and VY, so those receipts never carry them.
                if (!string.IsNullOrEmpty(msg.basicVatAmount)) xmlStringSerializer.attribute("BasicVatAmount", msg.basicVatAmount);
                xmlStringSerializer.attribute("CashRegisterCode", msg.cashRegisterCode);
                xmlStringSerializer.attribute("CreateDate", msg.createDate);
                xmlStringSerializer.attribute("CustomerId", msg.customerId);
                xmlStringSerializer.attribute("CustomerIdType", msg.customerIdType);
                xmlStringSerializer.attribute("Dic", msg.dic);
                xmlStringSerializer.attribute("IcDph", msg.icDph);
                xmlStringSerializer.attribute("Ico", msg.ico);
                xmlStringSerializer.attribute("InvoiceNumber", msg.invoiceNumber);
                xmlStringSerializer.attribute("IssueDate", msg.issueDate);
                xmlStringSerializer.attribute("Paragon", msg.paragon);
                xmlStringSerializer.attribute("ParagonNumber", msg.paragonNumber);
                xmlStringSerializer.attribute("ReceiptNumber", msg.receiptNumber);
                xmlStringSerializer.attribute("ReceiptType", msg.receiptType);
                if (!string.IsNullOrEmpty(msg.reducedVatAmount)) xmlStringSerializer.attribute("ReducedVatAmount", msg.reducedVatAmount);
                xmlStringSerializer.attribute("ReferenceReceiptId", msg.referenceReceiptId);
                if (!string.IsNullOrEmpty(msg.taxBaseBasic)) xmlStringSerializer.attribute("TaxBaseBasic", msg.taxBaseBasic);
                if (!string.IsNullOrEmpty(msg.taxBaseReduced)) xmlStringSerializer.attribute("TaxBaseReduced", msg.taxBaseReduced);
                if (!string.IsNullOrEmpty(msg.taxFreeAmount)) xmlStringSerializer.attribute("TaxFreeAmount", msg.taxFreeAmount);

                // Items are emitted only for PD and ND, the two types checkValues requires to have
                // at least one item, so msg.items is non-null and non-empty here. For other types
                // the Items element is left out entirely.
                if ("PD".Equals(msg.receiptType) || "ND".Equals(msg.receiptType))
                {
                    xmlStringSerializer.startTag("ekasa:Items");
                    foreach (ReceiptItem item in msg.items)
                    {
                        xmlStringSerializer.startTag("ekasa:Item");
                        xmlStringSerializer.attribute("ItemType", item.itemType);
                        xmlStringSerializer.attribute("Name", item.name);
                        xmlStringSerializer.attribute("Price", item.price);
                        xmlStringSerializer.attribute("Quantity", item.quantity);
                        xmlStringSerializer.attribute("ReferenceReceiptId", item.referenceReceiptId);
                        xmlStringSerializer.attribute("VatRate", item.vatRate);
                        // VoucherNumber is the only item attribute that is left out when empty.
                        if (!string.IsNullOrEmpty(item.voucherNumber)) xmlStringSerializer.attribute("VoucherNumber", item.voucherNumber);
                        xmlStringSerializer.endTag("ekasa:Item");
                    }
                  xmlStringSerializer.endTag("ekasa:Items");
                }
                xmlStringSerializer.endTag("ekasa:ReceiptData");

                // ValidationCode carries the two security codes; its cipher, digest and encoding
                // attributes are constants and do not depend on msg.
                xmlStringSerializer.startTag("ekasa:ValidationCode");
                xmlStringSerializer.startTag("ekasa:PKP");
                xmlStringSerializer.attribute("cipher", "RSA2048");
                xmlStringSerializer.attribute("digest", "SHA256");
                xmlStringSerializer.attribute("encoding", "base64");
                xmlStringSerializer.text(msg.pkp);
                xmlStringSerializer.endTag("ekasa:PKP");

                xmlStringSerializer.startTag("ekasa:OKP");
                xmlStringSerializer.attribute("digest", "SHA1");
                xmlStringSerializer.attribute("encoding", "base16");
                xmlStringSerializer.text(msg.okp);
                xmlStringSerializer.endTag("ekasa:OKP");

                xmlStringSerializer.endTag("ekasa:ValidationCode");

                xmlStringSerializer.endTag("ekasa:RegisterReceiptRequest");
                xmlStringSerializer.endTag("soapenv:Body");
                // Pushes any buffered serializer output into the writer before str is read.
                xmlStringSerializer.flush();
            }

            return str.ToString();
        }

        /**
	     * Creates message body for registerLocationRequest
	     * @param msg
	     * @return
	     */
        private string createBodyLocation(DataMessage msg)
        {
            // Same pattern as createBodyReceipt but for RegisterLocationRequest: the Header has no
            // Exception attribute and there is no ValidationCode.
            StringBuilder str = new StringBuilder();
            XmlSerializer xmlStringSerializer = new XmlSerializer();
            using (StringWriter writer = new System.IO.StringWriter(str))
            {
                xmlStringSerializer.setOutput(writer);
                xmlStringSerializer.startTag("soapenv:Body");
                xmlStringSerializer.attribute("xmlns:soapenv", "http://www.w3.org/2003/05/soap-envelope");
                xmlStringSerializer.attribute("xmlns:wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                xmlStringSerializer.attribute("wsu:Id", idBody);
                xmlStringSerializer.startTag("ekasa:RegisterLocationRequest");
                xmlStringSerializer.attribute("xmlns:ekasa", "http://financnasprava.sk/ekasa/schema/v2");
                xmlStringSerializer.startTag("ekasa:Header");
                xmlStringSerializer.attribute("RequestDate", msg.requestDate);
                xmlStringSerializer.attribute("SendingCount", msg.sendingCount.ToString());
                xmlStringSerializer.attribute("SwId", msg.swId);
                xmlStringSerializer.attribute("Uuid", msg.uuid);
                xmlStringSerializer.endTag("ekasa:Header");

                xmlStringSerializer.startTag("ekasa:LocationData");

                xmlStringSerializer.attribute("CashRegisterCode", msg.cashRegisterCode);
                xmlStringSerializer.attribute("CreateDate", msg.createDate);
                xmlStringSerializer.attribute("Dic", msg.dic);

                // Exactly one location form is written, chosen in priority order: a physical
                // address when municipality is set, else GPS when axisX is set, else free text
                // from locationOther. If all three are null the Location element stays empty. For
                // example, a message with both municipality and axisX set yields only
                // PhysicalAddress.
                xmlStringSerializer.startTag("ekasa:Location");

                /* location data */
                if (msg.municipality != null)
                {
                    xmlStringSerializer.startTag("ekasa:PhysicalAddress");
                    xmlStringSerializer.attribute("BuildingNumber", msg.buildingNumber);
                    xmlStringSerializer.attribute("Municipality", msg.municipality);
                    xmlStringSerializer.attribute("PostalCode", msg.postalCode);
                    xmlStringSerializer.attribute("PropertyRegistrationNumber", msg.propertyRegistrationNumber);
                    xmlStringSerializer.attribute("StreetName", msg.streetName);
                    xmlStringSerializer.endTag("ekasa:PhysicalAddress");
                }
                else if (msg.axisX != null)
                {
                    xmlStringSerializer.startTag("ekasa:Gps");
                    // checkValues has already required axisY to be non-empty whenever axisX is
                    // non-null, so both coordinates are present here.
                    xmlStringSerializer.attribute("AxisX", msg.axisX);
                    xmlStringSerializer.attribute("AxisY", msg.axisY);
                    xmlStringSerializer.endTag("ekasa:Gps");
                }
                else if (msg.locationOther != null)
                {
                    xmlStringSerializer.startTag("ekasa:Other");
                    xmlStringSerializer.text(msg.locationOther);
                    xmlStringSerializer.endTag("ekasa:Other");
                }

                xmlStringSerializer.endTag("ekasa:Location");
                xmlStringSerializer.endTag("ekasa:LocationData");
                xmlStringSerializer.endTag("ekasa:RegisterLocationRequest");
                xmlStringSerializer.endTag("soapenv:Body");
                xmlStringSerializer.flush();
            }

            return str.ToString();
        }

        /**
	     * Constructs message header, which contains security informations
	     */
        private string createHeader(string body)
        {
            // The key store produces the text for BinarySecurityToken. signedInfo is signed and
            // embedded from the same variable, so the signed string and the sent markup are
            // identical.
            string tokenvalue = eKasaKeyStore.CreateSecToken();
            string signedInfo = makeSignedInfo(body, idBody);
            String signaturevalue = eKasaKeyStore.CreateSignatureValue(signedInfo);

            XmlSerializer serializer = new XmlSerializer();
            StringBuilder stream = new StringBuilder();
            using (StringWriter writer = new System.IO.StringWriter(stream))
            {
                serializer.setOutput(writer);

                serializer.startTag("soapenv:Header");
                serializer.startTag("wsse:Security");
                serializer.attribute("xmlns:wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                serializer.attribute("xmlns:wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                serializer.startTag("wsse:BinarySecurityToken");
                serializer.attribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
                serializer.attribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
                serializer.attribute("wsu:Id", idToken);
                serializer.text(tokenvalue);
                serializer.endTag("wsse:BinarySecurityToken");
                // Signature holds SignedInfo, SignatureValue and KeyInfo in that order. KeyInfo
                // points back to the BinarySecurityToken through '#' plus idToken.
                serializer.startTag("ds:Signature");
                serializer.attribute("Id", idSign);
                serializer.attribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
                // signedInfo goes in through xml rather than text because it is already serialized
                // markup that must match what was signed.
                serializer.xml(signedInfo);

                serializer.startTag("ds:SignatureValue");
                serializer.text(signaturevalue);
                serializer.endTag("ds:SignatureValue");
                serializer.startTag("ds:KeyInfo");
                serializer.attribute("Id", idKey);
                serializer.startTag("wsse:SecurityTokenReference");
                serializer.attribute("wsu:Id", idSec);
                serializer.startTag("wsse:Reference");
                serializer.attribute("URI", "#" + idToken);
                serializer.attribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
                serializer.endTag("wsse:Reference");
                serializer.endTag("wsse:SecurityTokenReference");
                serializer.endTag("ds:KeyInfo");
                serializer.endTag("ds:Signature");
                serializer.endTag("wsse:Security");
                serializer.endTag("soapenv:Header");

                serializer.flush();
                writer.Close();
            }

            return stream.ToString();

        }

        private string makeSignedInfo(string body, string id)
        {
            // Builds the SignedInfo fragment for a single reference to id, carrying the SHA-256
            // digest of the body string from the key store's static helper. It declares ds and
            // soapenv itself because it is signed as a standalone string.
            StringBuilder str = new StringBuilder();
            XmlSerializer serializer = new XmlSerializer();
            using( StringWriter writer = new System.IO.StringWriter(str) )
            {
                string digestvalue = PrireTiaKeyStore.CreateDigestValue(body);
                serializer.setOutput(writer);

                serializer.startTag("ds:SignedInfo");
                serializer.attribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
                serializer.attribute("xmlns:soapenv", "http://www.w3.org/2003/05/soap-envelope");
                serializer.startTag("ds:CanonicalizationMethod");
                serializer.attribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
                // PrefixList soapenv tells exclusive canonicalization to keep the soapenv
                // declaration when SignedInfo is canonicalized.
                serializer.startTag("ec:InclusiveNamespaces");
                serializer.attribute("xmlns:ec", "http://www.w3.org/2001/10/xml-exc-c14n#");
                serializer.attribute("PrefixList", "soapenv");
                serializer.endTag("ec:InclusiveNamespaces");
                serializer.endTag("ds:CanonicalizationMethod");
                serializer.startTag("ds:SignatureMethod");
                serializer.attribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                serializer.endTag("ds:SignatureMethod");
                serializer.startTag("ds:Reference");
                // '#' plus id forms a same-document reference. With idBody passed in, it targets
                // the body element whose wsu:Id equals idBody.
                serializer.attribute("URI", '#' + id);
                serializer.startTag("ds:Transforms");
                serializer.startTag("ds:Transform");
                serializer.attribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");

                serializer.endTag("ds:Transform");
                serializer.endTag("ds:Transforms");

                serializer.startTag("ds:DigestMethod");
                serializer.attribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
                serializer.endTag("ds:DigestMethod");
                serializer.startTag("ds:DigestValue");
                serializer.text(digestvalue);
                serializer.endTag("ds:DigestValue");
                serializer.endTag("ds:Reference");
                serializer.endTag("ds:SignedInfo");
                serializer.flush();
            }

           return str.ToString();
        }

        private double ConvertToDouble(string val)
        {
            return Convert.ToDouble(val.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
        }
        /**
	     * Checks correctnes of DataMessage
	     * @param msg
	     */
        public void checkValues(DataMessage msg)
        {
            /* validate location data */

            if ( msg.municipality != null)
            {
                // Address names come in pairs: a non-null municipality requires a non-empty
                // streetName and vice versa, each at most 100 characters, so an address always has
                // both names.
                if (msg.streetName == null || msg.streetName == string.Empty) throw new PrireTiaWebClientValidateInputException( "Chýba povinný údaj: Názov ulice.");
                if ( msg.municipality.Length > 100 ) throw new PrireTiaWebClientValidateInputException("Názov obce môže obsahovat max 100 znakov.");
            }
            if (msg.streetName != null)
            {
                if (msg.municipality == null || msg.municipality == string.Empty) throw new PrireTiaWebClientValidateInputException("Chýba povinný údaj: Názov obce.");
                if (msg.streetName.Length > 100) throw new PrireTiaWebClientValidateInputException( "Názov ulice môže obsahovat max 100 znakov.");
            }
            // Same pairing for GPS: either coordinate being present requires the other to be
            // non-empty, and each is at most 20 characters.
            if (msg.axisX != null)
            {
                if (msg.axisY == null || msg.axisY == string.Empty) throw new PrireTiaWebClientValidateInputException("Chýba povinný údaj: GPS Y.");
                if (msg.axisX.Length > 20) throw new PrireTiaWebClientValidateInputException("GPS X môže obsahovat nejvíce 20 znaků.");
            }

            if (msg.axisY != null)
            {
                if (msg.axisX == null || msg.axisX == string.Empty) throw new PrireTiaWebClientValidateInputException("Chýba povinný údaj: GPS X.");
                if (msg.axisY.Length > 20) throw new PrireTiaWebClientValidateInputException("GPS Y môže obsahovat nejvíce 20 znaků.");
            }

            /* validate receipt data */

            if (msg.paragonNumber != null && msg.paragonNumber.Length > 10)
            {
                // An 11-character paragonNumber fails here and a 10-character one passes. Null
                // paragon or invoice numbers skip these length checks.
                throw new PrireTiaWebClientValidateInputException("Číslo paragonu môže obsahovat max 10 číslic.");
            }

            if (msg.invoiceNumber != null && msg.invoiceNumber.Length > 50)
            {
                throw new PrireTiaWebClientValidateInputException("Číslo faktury môže obsahovať najviac 50 znakov.");
            }

            // paragon is compared with the exact lowercase string 'true', so 'True' does not count
            // as a paragon here.
            if ("true".Equals(msg.paragon))
            {
                if ("ND".Equals(msg.receiptType) || "VK".Equals(msg.receiptType) || "VY".Equals(msg.receiptType))
                {
                    throw new PrireTiaWebClientValidateInputException("Paragón nie je možné zaevidovať pre typ dokladu: Neplatný doklad, Vklad, Výber.");
                }
            }

            // Only a null customerId passes for ND, VK and VY; an empty string still counts as
            // filled in.
            if (msg.customerId != null)
            {
                if ("ND".Equals(msg.receiptType) || "VK".Equals(msg.receiptType) || "VY".Equals(msg.receiptType))
                {
                    throw new PrireTiaWebClientValidateInputException( "ID kupujúceho a Typ ID kupujúceho nesmú byť vyplnené pre typ dokladu: Neplatný doklad, Vklad, Výber.");
                }
            }

            // A null amount skips the range check. Both bounds are inclusive, so '-10000000' and
            // '10000000' pass and '10000000,01' throws.
            if (msg.amount != null)
            {
                double val = ConvertToDouble(msg.amount);
                if (val < -10000000 || val > 10000000) throw new PrireTiaWebClientValidateInputException("Suma " + msg.amount + " je mimo povolený rozsah -10000000 až 10000000.");
            }

            // An invoice number is required for UF and forbidden for every other receipt type,
            // including a null receiptType. Type codes are compared case-sensitively throughout.
            if (msg.receiptType == "UF")
            {
                if (string.IsNullOrEmpty(msg.invoiceNumber)) throw new PrireTiaWebClientValidateInputException("112 Číslo faktúry musí byť vyplnené pre typ dokladu: Úhrada faktúry.");
            }
            else
                if (!string.IsNullOrEmpty(msg.invoiceNumber)) throw new PrireTiaWebClientValidateInputException("115 Číslo faktúry nesmie byť vyplnené pre typ dokladu: Pokladničný doklad, Neplatný doklad, Vklad, Výber.");

            // UF, VK and VY may carry neither the VAT breakdown nor items; a null items list and
            // an empty one both pass.
            if (msg.receiptType == "UF" || msg.receiptType == "VK" || msg.receiptType == "VY")
            {
                if (!string.IsNullOrEmpty(msg.taxBaseBasic) || !string.IsNullOrEmpty(msg.taxBaseReduced) || !string.IsNullOrEmpty(msg.taxFreeAmount) || !string.IsNullOrEmpty(msg.basicVatAmount) || !string.IsNullOrEmpty(msg.reducedVatAmount))
                {
                    throw new PrireTiaWebClientValidateInputException("113 Rozpis DPH nesmie byt vyplnené pre typ dokladu: Úhrada faktúry, Vklad, Výber.");
                }
                if (msg.items != null && msg.items.Count > 0) throw new PrireTiaWebClientValidateInputException("114 Typ dokladu: Úhrada faktúry, Vklad, Výber nesmie obsahovať položky.");
            }

            // PD and ND need at least one item, and each item is checked in turn. The first
            // failing item stops validation with its exception.
            if ("PD".Equals(msg.receiptType) || "ND".Equals(msg.receiptType))
            {
                if (msg.items == null || msg.items.Count == 0)
                {
                    throw new PrireTiaWebClientValidateInputException("116 Typ dokladu: Pokladničný doklad, Neplatný doklad musí obsahovať položky.");
                }
                foreach(ReceiptItem item in msg.items)
                {                    
                    // K must be zero or positive, while Z, VO and V must be zero or negative; O,
                    // OZ and VP have no sign rule. V and O must reference the original receipt; K,
                    // Z, VO, OZ and VP must not. An unknown or null itemType reaches default and
                    // throws. For example, type V with price '-3,20' and an empty
                    // referenceReceiptId fails with 117.
                    switch (item.itemType)
                    {
                        case "K":
                            if (ConvertToDouble(item.price) < 0) throw new PrireTiaWebClientValidateInputException("Položka typu KLADNÁ nesmie mať zápornú cenu.");
                            if (!string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("118 Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha, Výmena poukazu nesmie byť vyplnené Referenčné číslo dokladu");
                            break;
                        case "Z":
                            if (ConvertToDouble(item.price) > 0) throw new PrireTiaWebClientValidateInputException("Položka typu ZÁPORNÁ musí mať zápornú cenu.");
                            if (!string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("118 Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha, Výmena poukazu nesmie byť vyplnené Referenčné číslo dokladu");
                            break;
                        case "VO":
                            if (ConvertToDouble(item.price) > 0) throw new PrireTiaWebClientValidateInputException("Položka typu VRÁTENÉ OBALY musí mať zápornú cenu.");
                            if (!string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("118 Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha, Výmena poukazu nesmie byť vyplnené Referenčné číslo dokladu");
                            break;
                        case "V":
                            if (ConvertToDouble(item.price) > 0) throw new PrireTiaWebClientValidateInputException("Položka typu VRÁTENÉ musí mať zápornú cenu.");
                            if (string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("117 Pre typ položky: Vrátená, Opravná musí byť vyplnené Referenčné číslo dokladu, ku ktorému sa vrátenie, oprava vzťahuje.");
                            break;
                        case "O":
                            if (string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("117 Pre typ položky: Vrátená, Opravná musí byť vyplnené Referenčné číslo dokladu, ku ktorému sa vrátenie, oprava vzťahuje.");
                            break;
                        case "OZ":
                            if (!string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("118 Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha, Výmena poukazu nesmie byť vyplnené Referenčné číslo dokladu");
                            break;
                        case "VP":
                            if (!string.IsNullOrEmpty(item.referenceReceiptId)) throw new PrireTiaWebClientValidateInputException("118 Pre typ položky: Kladná, Vrátené obaly, Zľava, Odpočítaná záloha, Výmena poukazu nesmie byť vyplnené Referenčné číslo dokladu");
                            break;
                        default:
                            throw new PrireTiaWebClientValidateInputException("Typ položky " + item.itemType + " nie je platný.");
                    }

                    // The range check runs after the type rules, so a K item priced '20000000'
                    // passes the sign test and fails here.
                    double val = ConvertToDouble(item.price);
                    if (val < -10000000 || val > 10000000) throw new PrireTiaWebClientValidateInputException("Cena položky " + item.price + " je mimo povolený rozsah -10000000 až 10000000.");

                    // The empty check comes first so the length check below never sees a null
                    // name.
                    if (item.name == null || item.name == string.Empty) throw new PrireTiaWebClientValidateInputException("Meno položky nemôže byť prázdne.");
                   
                    if (item.name.Length > 255) throw new PrireTiaWebClientValidateInputException("Meno položky môže obsahovat max 255 znakov.");

                    // Quantity must lie in 0 to 10000000 inclusive for every item type, so
                    // negative amounts are carried by price rather than quantity.
                    val = ConvertToDouble(item.quantity);
                    if (val < 0 || val > 10000000) throw new PrireTiaWebClientValidateInputException("Množstvo " + val + " je mimo povolený rozsah 0 až 10000000.");
                }
            }
        }
    }
}
