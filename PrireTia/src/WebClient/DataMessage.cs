/*
 * Holds one receipt message for the cash-register web client and carries it between XML, security
 * codes and printing. The string constructor parses request XML into the public fields and the
 * item list. The four-argument constructor then adds the server's receipt id from response XML,
 * print settings from print XML, and an offline paragon number from a stamp. CreateSecurityCodes
 * fills pkp and then okp from the parsed fields through a key store, and GetParam with
 * createQrCode serves fields to print templates by key. Dates are kept twice, as a normalized
 * string and as a DateTime, and each date set method updates both forms.
 */
namespace PrireTia.WebClient
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using global::PrireTia.CHDU;
    using global::PrireTia.Print;

    /// <summary>
    /// Sprava trzby
    /// </summary>
    public class DataMessage
    {
        /// <summary>
        /// Druh uctenky
        /// </summary>
        public const string RECEIPT_TYPE_POKLADNICNY_DOKLAD = "PD";

        /// <summary>
        /// Druh uctenky
        /// </summary>
        public const string RECEIPT_TYPE_UHRADA_FAKTURY = "UF";

        /// <summary>
        /// Druh uctenky
        /// </summary>
        public const string RECEIPT_TYPE_UZ = "UZ";

        /// <summary>
        /// Druh uctenky
        /// </summary>
        public const string RECEIPT_TYPE_NEPLATNY_DOKLAD = "ND";
            
        /// <summary>
        /// Druh uctenky
        /// </summary>
        public const string RECEIPT_TYPE_VYBER = "VY";

        /// <summary>
        /// Druh uctenky
        /// </summary>
        public const string RECEIPT_TYPE_VKLAD = "VK";

        //fields

        /// <summary>
        /// Priznak tiskoveho dokladu (server -> klient)
        /// </summary>
        public bool JeParagon
        {
            get
            {
                // True only when paragon is exactly "true". The parser turns a missing Paragon
                // attribute into "false", so a parsed message without that attribute reads as not
                // a paragon.
                return !string.IsNullOrEmpty(paragon) && paragon == "true";
            }
        }

        /// <summary>
        /// Null, empty and the literal "false" all count as not a paragon. Any other value, such as
        /// "True", makes both this property and JeParagon return false.
        /// </summary>
        public bool NieJeParagon
        {
            get
            {
                return string.IsNullOrEmpty(paragon) || paragon == "false";
            }
        }

        /// <summary>
        /// Cislo uctenky (klient -> server)
        /// </summary>
        public string receiptNumber;

        /// <summary>
        /// Cislo faktury (klient -> server)
        /// </summary>
        public string invoiceNumber;

        /// <summary>
        /// Cislo paragonu (klient -> server)
        /// </summary>
        public string paragonNumber;

        /// <summary>
        /// Datum vytvoreni (server -> klient)
        /// </summary>
        public string createDate;

        /// <summary>
        /// Datum vytvoreni (server -> klient)
        /// </summary>
        public System.DateTime createDateDT;

        /// <summary>
        /// Druh uctenky
        /// </summary>
        public string receiptType;

        /// <summary>
        /// Referencne ID stornovaneho dokladu
        /// </summary>
        public string referenceReceiptId;

        /// <summary>
        /// Suma za vsetky polozky (klient -> server)
        /// </summary>
        public string amount;
        
        /// <summary>
        /// Kod uÅ¾ivatelaa (klient -> server)
        /// </summary>
        public string cashRegisterCode;
        
        /// <summary>
        /// Identifikator zakaznika (klient -> server)
        /// </summary>
        public string customerId;

        /// <summary>
        /// Typ identifikator zakaznika (klient -> server)
        /// </summary>
        public string customerIdType;
        
        /// <summary>
        /// Danove identifikacne cislo vlastnika pokladne (klient -> server)
        /// </summary>
        public string dic;

        /// <summary>
        /// Identifikacne cislo osoby (ICO)
        /// </summary>
        public string ico;

        /// <summary>
        /// IC DPH vlastnika pokladne (klient -> server)
        /// </summary>
        public string icDph;

		/// <summary>
		/// Datum vystavenia (klient -> server)
		/// </summary>
		public string issueDate;

        /// <summary>
        /// Datum vystavenia (klient -> server)
        /// </summary>
        public System.DateTime issueDateDT;

		/// <summary>
		/// Priznak tiskoveho dokladu (klient -> server)
		/// </summary>
		public string paragon;

		/// <summary>
		/// Podpisovy kod elektronickej spravy (server -> klient)
		/// </summary>
		public string pkp;

		/// <summary>
		/// Ochranny kod poverenej osoby (server -> klient)
		/// </summary>
		public string okp;

		/// <summary>
		/// Identifikator softveru (klient -> server)
		/// </summary>
		public string swId;
        
        /// <summary>
        /// Datum vo formate XML (klient -> server)
        /// </summary>
        public string requestDate;
        
        /// <summary>
        /// Unikatny identifikator spravy (klient -> server)
        /// </summary>
        public string uuid;

        /// <summary>
        /// Obec, v ktorej je pokladnica fyzicky umiestnena (server -> klient)
        /// </summary>
        public string municipality;

        /// <summary>
        /// Identifikacne cislo budovy (server -> klient)
        /// </summary>
        public string buildingNumber;

        /// <summary>
        /// Postove smerovacie cislo (server -> klient)
        /// </summary>
        public string postalCode;

        /// <summary>
        /// Neverejny parameter pozemku (server -> klient)
        /// </summary>
        public string propertyRegistrationNumber;
        
        /// <summary>
        /// Nazov ulice (server -> klient)
        /// </summary>
        public string streetName;
        
        /// <summary>
        /// Suradnica X (server -> klient)
        /// </summary>
        public string axisX;
        
        /// <summary>
        /// Suradnica Y (server -> klient)
        /// </summary>
        public string axisY;

        /// <summary>
        /// Dalsie informacie (server -> klient)
        /// </summary>
        public string locationOther;
        
        /// <summary>
        /// Identifikator potvrdenky (server -> klient)
        /// </summary>
        public string receiptId;
        
        /// <summary>
        /// Priznak, ci sprava je prazdna
        /// </summary>
        public bool blank;

        //vat

        /// <summary>
        /// Vyska sadzby dane základnej
        /// </summary>
        public double vatRateBasic = 20;

        /// <summary>
        /// Vyska sadzby dane znÃ­Å¾enej
        /// </summary>
        public double vatRateReduced = 10;

        /// <summary>
        /// Dan v eurach pre sadzbu dane základnú
        /// </summary>
        public string basicVatAmount = string.Empty;

        /// <summary>
        /// Dan v eurach pre sadzbu dane znÃ­Å¾enú
        /// </summary>
        public string reducedVatAmount = string.Empty;

        /// <summary>
        /// Suma tržieb v eurách pre sadzbu dane základnú
        /// </summary>
        public string taxBaseBasic = string.Empty;

        /// <summary>
        /// Suma tržieb v eurách pre sadzbu dane znÃ­Å¾enú
        /// </summary>
        public string taxBaseReduced = string.Empty;

        /// <summary>
        /// Suma tržieb osobitného režimu plnenia predmetného dňa
        /// </summary>
        public string taxFreeAmount = string.Empty;

		/// <summary>
		/// Príznak výnimky § 48 ods. 4
		/// </summary>
		public string exception = PrireTia.Vynimka48?"true":"false";

        /// <summary>
        /// Parametre tlace
        /// </summary>
        public PrintParams PrintParams = new PrintParams();

        /// <summary>
        /// Polozky
        /// </summary>
        public List<ReceiptItem> items = new List<ReceiptItem>();

        /// <summary>
        /// Pocet odoslani tejto spravy
        /// </summary>
        public int sendingCount = 1;

        /// <summary>
        /// Leaves every field at its initializer: VAT rates 20 and 10, empty VAT strings,
        /// sendingCount 1, and exception taken from PrireTia.Vynimka48 at the moment of
        /// construction.
        /// </summary>
        public DataMessage()
        {
            
        }

        /// <summary>
        /// Builds a placeholder marked blank, with receipt type UNSENT_HDR, receipt id BLANK, a
        /// fixed software id and both DateTime fields at the current local time. createDate and
        /// issueDate stay null, so GetParam returns null for the dates when no format is given.
        /// createQrCode returns "BLANK".
        /// </summary>
        public DataMessage(Boolean blankMessage)
        {
            blank = true;
            receiptType = "UNSENT_HDR";
            receiptId = "BLANK";
            swId = "e501af1adc67a255d43defdf401176f34a48b714";
            createDateDT = DateTime.Now;
            issueDateDT = DateTime.Now;
    }

        /// <summary>
        /// Static wrapper over the four-argument constructor that adds no logic of its own, so the
        /// same parse exception reaches the caller.
        /// </summary>
        public static DataMessage GetDataMessage(string requestXml, string responseXml, string printXml, MessageStamp messageStamp)
        {
            return new DataMessage(
                requestXml, 
                responseXml,
                printXml,
                messageStamp);
        }

        /// <summary>
        /// Inicializuje data spravy
        /// </summary>
        /// <param name="requestXml"></param>
        /// <param name="responseXml"></param>
        /// <param name="printXml"></param>
        public DataMessage(string requestXml, string responseXml, string printXml, MessageStamp messageStamp)
            : this(requestXml)
        {
            // The chained string constructor has already parsed requestXml at this point. A
            // malformed request therefore throws PrireTiaWebClientException before the response or
            // print XML is examined.
            if (!string.IsNullOrEmpty(responseXml))
            {
                // Any failure in the response step is swallowed. receiptId then stays null,
                // because the request parser never sets it, and createQrCode builds the offline
                // code instead.
                try
                {
                    // fix - attribute xmlns missing
                    responseXml = responseXml.Replace("<env:Body", "<env:Body xmlns:env=\"http://www.w3.org/2003/05/soap-envelope\"");

                    // Only the receipt id is taken from the patched response; nothing else from
                    // the response reaches this message.
                    ResponseMessage rm = new ResponseMessage(responseXml);
                    receiptId = rm.getReceiptId();
                }
                catch (Exception)
                {
                }
            }

            if (!string.IsNullOrEmpty(printXml))
            {
                try
                {
                    // PrintParamsStore reads printXml and applies its values to this message
                    // through SetParams. Any exception while reading or applying them is ignored.
                    PrintParamsStore printParams = PrintParamsStore.FromXml(printXml);
                    printParams.SetParams(this);
                }
                catch (Exception)
                {
                }
            }

            // A stamp replaces the parsed ParagonNumber only when its OfflineNumber is positive. A
            // null stamp or a zero number keeps the request's value; OfflineNumber 7 sets
            // paragonNumber to "7".
            if(messageStamp != null && messageStamp.OfflineNumber > 0)
            {
                SetParagonNumber(messageStamp.OfflineNumber);
            }
        }

        /// <summary>
        /// Vytvori bezpecnostne prvky sprava
        /// </summary>
        /// <param name="eKasaKeyStore"></param>
        public void CreateSecurityCodes(PrireTiaKeyStore eKasaKeyStore)
        {
            // Order matters: okp is computed from the pkp produced on the line before. Both must
            // be computed again whenever any of the six pkp inputs changes.
            pkp = createPkp(eKasaKeyStore);
            okp = createOkp(eKasaKeyStore, pkp);
        }

        private string createPkp(PrireTiaKeyStore eKasaKeyStore)
        {
            // Joins dic, cashRegisterCode, receiptType, receiptNumber, createDate and amount with
            // pipes in this fixed order. A null field concatenates as an empty string, so a
            // missing receipt number leaves two adjacent pipes rather than throwing. ComputePKP
            // receives this exact string, so reordering or reformatting any field changes the pkp.
            string okpInput =
               dic
                + "|"
               + cashRegisterCode
                + "|"
               + receiptType
                + "|"
               + receiptNumber
                + "|"
               + createDate
                + "|"
                + amount;

            return eKasaKeyStore.ComputePKP(okpInput);
        }

        private string createOkp(PrireTiaKeyStore eKasaKeyStore, string base64)
        {
            // The okp depends only on the pkp value passed in as base64, not on the message fields
            // themselves.
            return eKasaKeyStore.ComputeOKP(base64);
        }
     
        /// <summary>
        /// Nastavi cislo paragonu
        /// </summary>
        /// <param name="paragonNumber"></param>
        public void SetParagonNumber(int paragonNumber)
        {
            // Zero and negative numbers are ignored and any earlier paragonNumber is kept. A
            // positive number is stored as its decimal text, so 12 becomes "12".
            if (paragonNumber > 0)
                this.paragonNumber = paragonNumber.ToString();
        }

        public bool SpravaHlaseniaPolohy
        {
            get
            {
                // Only municipality, axisX and locationOther decide this. A message that carries
                // just streetName, postalCode or axisY is not a location report. The parsing
                // constructor uses the result to force receiptType to HP.
                return (municipality != null) ||
                    (axisX != null) ||
                    (locationOther != null);
            }
        }

        public bool PlatcaDPH
        {
            get 
            { 
                // Returns true when icDph is set.
                return !String.IsNullOrEmpty(icDph); 
            }
        }

        /// <summary>
        /// Doplní IČ DPH a KÚ
        /// </summary>
        /// <param name="identityData"></param>
        public void SetIdentityData(IdentityData identityData)
        {
            // Each of the four identity fields is filled from identityData only when it is empty.
            // Values already parsed from the request therefore take precedence over the stored
            // identity.
            if (String.IsNullOrEmpty(this.dic))
            {
                this.dic = identityData.getDic();
            }

            if (String.IsNullOrEmpty(this.icDph))
            {
                this.icDph = identityData.getIcDph();
            }

            if (String.IsNullOrEmpty(this.ico))
            {
                this.ico = identityData.getIco();
            }

            if (String.IsNullOrEmpty(this.cashRegisterCode))
            {
                this.cashRegisterCode = identityData.getCashRegisterCode();
            }
        }

        /// <summary>
        /// Vytvori spravu s trzbou
        /// </summary>
        /// <param name="xml"></param>
        public DataMessage(string xml)
        {
			
			// Any exception raised while parsing reaches callers as the PrireTiaWebClientException
			// built in the catch below. This includes a null xml, which StringReader rejects with
			// ArgumentNullException.
			try {
	            using (StringReader stringReader = new StringReader(xml))
	            {
	                using (XmlTextReader reader = new XmlTextReader(stringReader))
	                {
	                    // Remembers the last Item element read so that a following ItemPrintParams
	                    // element attaches to it. It is null until the first Item, so an
	                    // ItemPrintParams placed before any Item ends the parse with an error.
	                    ReceiptItem item = null;
	
	                    // Skip non-significant whitespace
	                    reader.WhitespaceHandling = WhitespaceHandling.None;
	                    // With no resolver, external DTDs and entities are not fetched while
	                    // reading.
	                    reader.XmlResolver = null;
					
	                    // Reads forward through the whole document and inspects only start
	                    // elements. Elements may appear at any depth and in any order. A repeated
	                    // element overwrites the fields an earlier one set, except Item, which
	                    // appends a new entry.
	                    while (reader.Read())
	                    {
	                        if (reader.NodeType != XmlNodeType.Element)
								continue;
							
							// Unprefixed elements and those with the ekasa or bobi prefix are
							// read. Elements with any other prefix are skipped, but their
							// descendants with an accepted prefix are still visited, because the
							// loop reads every node.
							if(reader.Prefix != string.Empty && reader.Prefix != "ekasa" && reader.Prefix != "bobi"){
								// nepouzivame target namespace
								continue;
							}
							
	                        switch (reader.LocalName)
	                        {
	                            case "Header":
									// A missing SwId, RequestDate or Uuid sets the field to null,
									// while a missing Exception keeps the value from the field
									// initializer.
									swId = reader.GetAttribute("SwId");
									exception = reader.GetAttribute("Exception") ?? exception;
									
									requestDate = reader.GetAttribute("RequestDate");
									
									string sendingCountText = reader.GetAttribute("SendingCount");
									// sendingCount stays at its default of 1 when the attribute is
									// absent. A non-numeric value makes Convert.ToInt32 throw, and
									// the catch turns that into an input parse error.
									if(sendingCountText != null)
										sendingCount = Convert.ToInt32(sendingCountText);
										
									uuid = reader.GetAttribute("Uuid");
									break;
	                            case "PrintParams":
									if(!reader.HasAttributes)
										break;
									
	                                // Copies each attribute of PrintParams into the dictionary
	                                // under its own name. MoveToElement then returns the reader to
	                                // the element, so the next Read continues from the correct
	                                // node.
	                                for (int i = 0; i < reader.AttributeCount; i++)
	                                {
										reader.MoveToNextAttribute();
	                                    PrintParams.Add(reader.Name, reader.Value);
	                                }
									reader.MoveToElement();
	                                break;
	                            case "ReceiptData":
	                                // GetAttribute returns null for an absent attribute. The VAT
	                                // and tax-base strings, which start as empty, therefore become
	                                // null when ReceiptData omits them.
	                                receiptNumber = reader.GetAttribute("ReceiptNumber");
									invoiceNumber = reader.GetAttribute("InvoiceNumber");
									
									paragonNumber = reader.GetAttribute("ParagonNumber");

									createDate = reader.GetAttribute("CreateDate");
									// A missing CreateDate becomes the current time in normalized
									// form, so the pkp input gets a creation date even when the
									// client sent none.
									if (string.IsNullOrEmpty(createDate))
									{
										createDate = MessageUtils.getDatetimeAsNormalizedString(DateTime.Now);
									}
                                    // createDateDT is derived from the string, so both forms
                                    // describe the same moment.
                                    createDateDT = MessageUtils.getDatetimeFromNormalizedString(createDate);
	
	                                receiptType = reader.GetAttribute("ReceiptType");

									reducedVatAmount = reader.GetAttribute("ReducedVatAmount");
									taxBaseBasic = reader.GetAttribute("TaxBaseBasic");
									taxBaseReduced = reader.GetAttribute("TaxBaseReduced");
									taxFreeAmount = reader.GetAttribute("TaxFreeAmount");

									amount = reader.GetAttribute("Amount");
									
									cashRegisterCode = reader.GetAttribute("CashRegisterCode");
									
		                            basicVatAmount = reader.GetAttribute("BasicVatAmount");
									
									customerId = reader.GetAttribute("CustomerId");
									customerIdType = reader.GetAttribute("CustomerIdType");
									dic = reader.GetAttribute("Dic");
									icDph = reader.GetAttribute("IcDph");
									ico = reader.GetAttribute("Ico");
									
									issueDate = reader.GetAttribute("IssueDate");
									// IssueDate falls back to the creation date, so a receipt
									// without one counts as issued when it was created.
									if(string.IsNullOrEmpty(issueDate)){
										issueDate = createDate;
									}
                                    issueDateDT = MessageUtils.getDatetimeFromNormalizedString(issueDate);
										
									// A missing Paragon is stored as "false", which makes
									// NieJeParagon true and JeParagon false.
									paragon = reader.GetAttribute("Paragon") ?? "false";
	                                break;
	                            case "Item":
	                                // Each Item element becomes a new ReceiptItem, appended in
	                                // document order. Its attributes are kept as raw strings;
	                                // prices and rates are converted only later, in
	                                // createAmountsAndVats.
	                                ReceiptItem rit = new ReceiptItem();
									rit.itemType = reader.GetAttribute("ItemType");
		                            rit.name = reader.GetAttribute("Name");
									rit.price = reader.GetAttribute("Price");
									rit.quantity = reader.GetAttribute("Quantity");
									rit.vatRate = reader.GetAttribute("VatRate");
									rit.referenceReceiptId = reader.GetAttribute("ReferenceReceiptId");
									rit.voucherNumber = reader.GetAttribute("VoucherNumber");
		                            
		                            items.Add(rit);
									item = rit;
		                            break;
	                            case "ItemPrintParams":
									if(!reader.HasAttributes)
										break;
									
	                                for (int i = 0; i < reader.AttributeCount; i++)
	                                {
	                                    reader.MoveToNextAttribute();
	                                    // Here the ItemType attribute sets printItemType, which is
	                                    // separate from the itemType read from the Item element.
	                                    // All other attributes go into that item's own
	                                    // PrintParams.
	                                    if(reader.Name == "ItemType")
	                                        item.printItemType = reader.Value;
	                                    else
	                                        item.PrintParams.Add(reader.Name, reader.Value);
	                                }
									reader.MoveToElement();
	                                break;
								case "Gps":
	                                axisX = reader.GetAttribute("AxisX");
		                            axisY = reader.GetAttribute("AxisY");
									break;
								case "PhysicalAddress":
	                                buildingNumber = reader.GetAttribute("BuildingNumber");
		                            municipality = reader.GetAttribute("Municipality");
									postalCode = reader.GetAttribute("PostalCode");
									propertyRegistrationNumber = reader.GetAttribute("PropertyRegistrationNumber");
									streetName = reader.GetAttribute("StreetName");
									break;
								case "Other":
									// Read moves onto the element's text child, whose Value is the
									// location text.
									reader.Read();
									locationOther = reader.Value;
									break;
								case "PKP":
									// Read advances onto the text child, as for Other.
									reader.Read();
		                            pkp = reader.Value;
		                            break;
								case "OKP":
									// Because stored PKP and OKP are read back, a parsed message
									// can supply them to GetParam without CreateSecurityCodes
									// being called.
									reader.Read();
		                            okp = reader.Value;
		                            break;
	                            default:
	                                break;
	                        }
	                    }
	                }

	            }
			}
			catch(Exception ex){
					// Any parse failure, from malformed XML to a failed number conversion, is
					// rethrown as an InputParseError. The exception keeps the original exception
					// and the raw xml.
					throw new PrireTiaWebClientException(
							PrireTiaErrorCode.WebClient.InputParseError, 
							ex.Message,
							ex, xml);
			}
			
			// Runs after the loop so that the check sees the final location fields. A location
			// report replaces whatever ReceiptType the XML carried.
			if(SpravaHlaseniaPolohy){
				receiptType = "HP";
			}

        }


        /// <summary>
        /// Tato funkcia vykona vsetky validacie - musia sa vykonat pred odoslanim
        /// </summary>
        public bool Validate(IdentityData id)
        {
            return true;
        }
        
        /// <summary>
        /// Vrati hodnotu parametra
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public string GetParam(string param, string format)
        {

            // Maps print-template keys to fields. The string switch is case-sensitive, and keys
            // not listed fall through to PrintParams, returning null when they are found nowhere.
            // A listed field that was never set also returns null.
            switch (param)
            {
                case "RN":
                    return receiptNumber;
                case "PN":
                    return paragonNumber;
                case "DATUM":
                    // With a format, the DateTime is formatted under the current culture;
                    // "dd.MM.yyyy", for example, gives day, month and year separated by dots.
                    // Without a format, the stored string is returned as parsed. DATUM and DATUMI
                    // behave the same.
                    if(!string.IsNullOrEmpty(format)){
                        return issueDateDT.ToString(format);
                    }
                    return issueDate;
                case "DATUMI":
                    if(string.IsNullOrEmpty(format))
                        return issueDate;
                    return issueDateDT.ToString(format);
                case "DATUMC":
                    // DATUMC follows the same rule but uses the creation date instead of the issue
                    // date.
                    if(string.IsNullOrEmpty(format))
                        return createDate;
                    return createDateDT.ToString(format);
                case "TOTAL":
                    return amount;
                case "Amount":
                    return amount;
                case "ZAKLAD0":
                    return taxFreeAmount;
                case "ZAKLAD1":
                    return taxBaseReduced;
                case "ZAKLAD2":
                    return taxBaseBasic;

                case "DPH1":
                    return reducedVatAmount;
                case "DPH2":
                    return basicVatAmount;
                case "QR":
                    // The QR text is built anew on each call, so it reflects the current
                    // receiptId, okp and amount.
                    return createQrCode();

                case "PKP":
                    return pkp;
                case "OKP":
                    return okp;
                case "SWID":
                    return swId;
                    
                case "InvoiceNumber":
                    return invoiceNumber;
                case "CustomerId":
                    return customerId;
                case "CustomerIdType":
                    return customerIdType;
                case "ReceiptType":
                    return receiptType;
                case "AxisX":
                    return axisX;
                case "AxisY":
                    return axisY;
                case "LocationOther":
                    return locationOther;
                case "StreetName":
                    return streetName;
                case "Municipality":
                    return municipality;
                case "BuildingNumber":
                    return buildingNumber;
                case "PropertyRegistrationNumber":
                    return propertyRegistrationNumber;
                default:
                    // Falls back to the PrintParams dictionary, which holds the attributes of the
                    // request's PrintParams element. A key missing there too reaches the final
                    // return of null.
                    if (PrintParams.ContainsKey(param))
                        return PrintParams[param];
                    break;
            }
            
            return null;
        }

        public string createQrCode()
        {
			string qr;
			
			// A server-assigned receiptId, when present, is the entire QR content. Otherwise an
			// offline code is built from the signed fields.
			if(!string.IsNullOrEmpty(receiptId)){
				qr = receiptId;
			}
            else
			{ 
                // Takes two characters each from offsets 2, 5, 8, 11, 14 and 17, so a createDate
                // shaped yyyy-MM-ddTHH:mm:ss becomes yyMMddHHmmss. createDate must therefore be
                // non-null and at least 19 characters long on this path.
                string createDateQR = createDate.Substring(2, 2) +
                            createDate.Substring(5, 2) +
                            createDate.Substring(8, 2) +
                            createDate.Substring(11, 2) +
                            createDate.Substring(14, 2) +
                            createDate.Substring(17, 2);

				// Colon-joined in the order okp, cash register code, compact date, receipt number,
				// amount. For okp K, code C, receipt number 5 and amount 12.00 the result is
				// K:C:<compact date>:5:12.00. A null field leaves an empty slot between two
				// colons.
				qr = okp + ":" 
                            + cashRegisterCode + ":" 
                            + createDateQR + ":"
                            + receiptNumber + ":" 
                            + amount;
            }
			return qr;
        }


		private string formatDouble(double d){
			// Always two decimals, using the invariant culture so the separator is a dot: 12
			// becomes "12.00" and 1.5 becomes "1.50".
			return String.Format(NumberFormatInfo.InvariantInfo, "{0:F2}", d);
		}

        /// <summary>
        /// Zrata sumy
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public void createAmountsAndVats()
        {
			// Recomputes amount, VAT and tax bases from item prices and overwrites those five
			// string fields. Each price is treated as a gross sum that already contains VAT.
			// taxFreeAmount is left unchanged.
			double amountValue = 0;

            double amountBaseBasic = 0;
            double amountBaseReduced = 0;

            double amountVatBasic = 0;
            double amountVatReduced = 0;

            double amountItemValue;
            foreach (ReceiptItem it in items)
            {
				// Prices and rates are parsed with the current culture. Every item adds to amount,
				// but only items whose rate exactly equals vatRateBasic or vatRateReduced add to a
				// tax base; other rates count only in the total.
				amountItemValue = Convert.ToDouble(it.price);
				amountValue += amountItemValue;

                //DPH IN EUROS
                if (Convert.ToDouble(it.vatRate) == vatRateBasic)
                {
                    amountBaseBasic += amountItemValue;
                }
                if (Convert.ToDouble(it.vatRate) == vatRateReduced)
                {
                    amountBaseReduced += amountItemValue;
                }
            }

            // VAT is extracted from the gross sum. For 12.00 at rate 20 it is 12*20/120 = 2.00,
            // and the subtraction below leaves a base of 10.00.
            amountVatBasic = amountBaseBasic*vatRateBasic/(100 + vatRateBasic);
            amountVatReduced = amountBaseReduced*vatRateReduced/(100 + vatRateReduced);

            amountBaseBasic -= amountVatBasic;
            amountBaseReduced -= amountVatReduced;

			// Values are rounded to two decimals only here, after all sums are complete, and
			// stored as invariant strings.
			amount = formatDouble(amountValue);

            basicVatAmount = formatDouble(amountVatBasic);
            reducedVatAmount = formatDouble(amountVatReduced);

            taxBaseBasic = formatDouble(amountBaseBasic);
            taxBaseReduced = formatDouble(amountBaseReduced);
        }
        
        /// <summary>
        /// Prida polozku
        /// </summary>
        /// <param name="item"></param>
        public void addItem(ReceiptItem item)
        {
            // Appends to the same list the parser fills, so added items follow any parsed ones.
            items.Add(item);
        }

        /// <summary>
        /// Nastavi ICDPH vlastnika pokladne (priznak neplatenia)
        /// </summary>
        /// <param name="icDph"></param>
        public void setIcDph(string icDph)
        {
            this.icDph = icDph;
        }

        public void setCashRegisterCode(string cashRegisterCode)
        {
            this.cashRegisterCode = cashRegisterCode;
        }

        /// <summary>
        /// vrati cislo dokladu
        /// </summary>
        /// <returns></returns>
        public string getReceiptNumber()
        {
            return receiptNumber;
        }

        /// <summary>
        /// nastavi cislo dokladu
        /// </summary>
        /// <param name="receiptNumber"></param>
        public void setReceiptNumber(string receiptNumber)
        {
            this.receiptNumber = receiptNumber;
        }

        /// <summary>
        /// vrati datum vystavenia
        /// </summary>
        /// <returns></returns>
        public string getIssueDate()
        {
            return issueDate;
        }

        /// <summary>
        /// nastavi datum platnosti
        /// </summary>
        /// <param name="issueDate"></param>
        public void setIssueDate(string issueDate)
        {
            this.issueDate = issueDate;
            // Keeps the DateTime in step with the new string by parsing it from the normalized
            // format.
            this.issueDateDT = MessageUtils.getDatetimeFromNormalizedString(issueDate);
        }

        /// <summary>
        /// Nastavi datum vyst. z objektu
        /// </summary>
        /// <param name="issueDateDT"></param>
        public void setIssueDateDT(System.DateTime issueDateDT)
        {
            this.issueDateDT = issueDateDT;
            // The reverse of setIssueDate: the string is produced from the DateTime in the
            // normalized format.
            this.issueDate = MessageUtils.getDatetimeAsNormalizedString(issueDateDT);
        }

        /// <summary>
        /// Nastavi datum vyt .z objektu
        /// </summary>
        /// <param name="createDateDT"></param>
        public void setCreateDateDT(System.DateTime createDateDT)
        {
            this.createDateDT = createDateDT;
            // Updates both creation-date forms together. createDate is a pkp input and the source
            // of the compact QR date, so changing it after CreateSecurityCodes leaves pkp
            // describing the old date.
            this.createDate = MessageUtils.getDatetimeAsNormalizedString(createDateDT);
        }

        /// <summary>
        /// nastavi dic
        /// </summary>
        /// <param name="dic"></param>
        public void setDic(string dic)
        {
            this.dic = dic;
        }

        /// <summary>
        /// nastavi ico
        /// </summary>
        /// <param name="ico"></param>
        public void setIco(string ico)
        {
            this.ico = ico;
        }

        public void setSendingCount(int sendingCount)
        {
            // Replaces the SendingCount parsed from the header, or the default of 1.
            this.sendingCount = sendingCount;
        }

        public void setCreateDate(string createDate)
        {
            this.createDate = createDate;
            // Parses the string so that createDateDT, which DATUMC formats, matches it.
            this.createDateDT = MessageUtils.getDatetimeFromNormalizedString(createDate);
        }

        public string getCreateDate()
        {
            return createDate;
        }

        public string getCashRegisterCode()
        {
            return cashRegisterCode;
        }

        public string getReceiptId()
        {
            return receiptId;
        }

        public void setReceiptId(string receiptId)
        {
            // Setting a non-empty receiptId makes createQrCode return it in place of the offline
            // code.
            this.receiptId = receiptId;
        }

        public string getException()
        {
            return exception;
        }

        public void setException(string exception)
        {
            // exception is a string flag, "true" or "false" by default, not an Exception object.
            this.exception = exception;
        }

        public void setReceiptType(string receiptType)
        {
            // The HP check is not repeated here, so this can replace a location-report type set
            // during parsing.
            this.receiptType = receiptType;
        }

        public void setParagon(string paragon)
        {
            // Only the exact strings "true" and "false" are recognized by JeParagon and
            // NieJeParagon.
            this.paragon = paragon;
        }

        public int getSendingCount()
        {
            return sendingCount;
        }

        public string getUuid()
        {
            return uuid;
        }

        public List<ReceiptItem> getItems()
        {
            // Returns the live list, so a caller's changes affect this message and later totals
            // from createAmountsAndVats.
            return items;
        }

        public string getAmount()
        {
            return amount;
        }
        
        public void setAmount(string amount)
        {
            // amount feeds both the pkp input and the offline QR code, so changing it after
            // CreateSecurityCodes leaves pkp and okp describing the old amount.
            this.amount = amount;
        }

        public string getDic()
        {
            return dic;
        }
        
        public string getIco()
        {
            return ico;
        }

        public string getIcDph()
        {
            return icDph;
        }

        public string getBasicVatAmount()
        {
            return basicVatAmount;
        }

        public string getReducedVatAmount()
        {
            return reducedVatAmount;
        }

        public void setBasicVatAmount(string basicVatAmount)
        {
            this.basicVatAmount = basicVatAmount;
        }

        public void setReducedVatAmount(string reducedVatAmount)
        {
            this.reducedVatAmount = reducedVatAmount;
        }

        public string getTaxBaseBasic()
        {
            return taxBaseBasic;
        }

        public string getTaxBaseReduced()
        {
            return taxBaseReduced;
        }

        public void setTaxBaseReduced(string taxBaseReduced)
        {
            this.taxBaseReduced = taxBaseReduced;
        }

        public void setTaxBaseBasic(string taxBaseBasic)
        {
            this.taxBaseBasic = taxBaseBasic;
        }

        public string getPkp()
        {
            return pkp;
        }

        public string getOkp()
        {
            return okp;
        }

        public string getInvoiceNumber()
        {
            return invoiceNumber;
        }

        public void setInvoiceNumber(string invoiceNumber)
        {
            this.invoiceNumber = invoiceNumber;
        }

        public string getParagonNumber()
        {
            return paragonNumber;
        }

        public void setParagonNumber(string paragonNumber)
        {
            // Stores the string as given, unlike SetParagonNumber(int), which ignores numbers
            // below 1.
            this.paragonNumber = paragonNumber;
        }

        public string getReceiptType()
        {
            return receiptType;
        }

        public string getReferenceReceiptId()
        {
            return referenceReceiptId;
        }

        public void setReferenceReceiptId(string referenceReceiptId)
        {
            this.referenceReceiptId = referenceReceiptId;
        }

        public double getVatRateBasic()
        {
            return vatRateBasic;
        }

        public void setVatRateBasic(double vatRateBasic)
        {
            // The VAT rates matter only in createAmountsAndVats, where item rates are compared
            // with them by exact equality.
            this.vatRateBasic = vatRateBasic;
        }

        public double getVatRateReduced()
        {
            return vatRateReduced;
        }

        public void setVatRateReduced(double vatRateReduced)
        {
            this.vatRateReduced = vatRateReduced;
        }

        public string getCustomerId()
        {
            return customerId;
        }

        public void setCustomerId(string customerId)
        {
            this.customerId = customerId;
        }

        public string getCustomerIdType()
        {
            return customerIdType;
        }

        public void setCustomerIdType(string customerIdType)
        {
            this.customerIdType = customerIdType;
        }

        public void setPkp(string pkp)
        {
            // Setting pkp does not update okp; CreateSecurityCodes computes the two together.
            this.pkp = pkp;
        }

        public void setOkp(string okp)
        {
            this.okp = okp;
        }

        public string getMunicipality()
        {
            return municipality;
        }

        public void setMunicipality(string municipality)
        {
            // A non-null municipality makes SpravaHlaseniaPolohy true, but the receipt type
            // changes to HP only during parsing.
            this.municipality = municipality;
        }

        public string getBuildingNumber()
        {
            return buildingNumber;
        }

        public void setBuildingNumber(string buildingNumber)
        {
            this.buildingNumber = buildingNumber;
        }

        public string getPostalCode()
        {
            return postalCode;
        }

        public void setPostalCode(string postalCode)
        {
            this.postalCode = postalCode;
        }

        public string getPropertyRegistrationNumber()
        {
            return propertyRegistrationNumber;
        }

        public void setPropertyRegistrationNumber(string propertyRegistrationNumber)
        {
            this.propertyRegistrationNumber = propertyRegistrationNumber;
        }

        public string getStreetName()
        {
            return streetName;
        }

        public void setStreetName(string streetName)
        {
            this.streetName = streetName;
        }

        public string getAxisX()
        {
            return axisX;
        }

        public void setAxisX(string axisX)
        {
            // A non-null axisX alone is enough to mark the message as a location report; axisY is
            // not checked.
            this.axisX = axisX;
        }

        public string getAxisY()
        {
            return axisY;
        }

        public void setAxisY(string axisY)
        {
            this.axisY = axisY;
        }

        public string getLocationOther()
        {
            return locationOther;
        }

        public void setLocationOther(string locationOther)
        {
            // A non-null locationOther also makes SpravaHlaseniaPolohy true.
            this.locationOther = locationOther;
        }

        public string getTaxFreeAmount()
        {
            return taxFreeAmount;
        }

        public void setTaxFreeAmount(string taxFreeAmount)
        {
            // taxFreeAmount is what GetParam returns for ZAKLAD0, and createAmountsAndVats never
            // recomputes it.
            this.taxFreeAmount = taxFreeAmount;
        }
    }
}
