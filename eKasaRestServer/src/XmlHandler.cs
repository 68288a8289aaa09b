using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Text.RegularExpressions;
using PrireTia;
using Grapevine;
using System.Threading;
using System.Net.Http;

namespace eKasaRestServer
{
    /// <summary>
    /// Instances hold only the raw input text and a number format. Everything parsed lives in the
    /// static fields below, so all instances share one receipt at a time.
    /// </summary>
    class XmlHandler
    {
        /// <summary>
        /// Set by CheckXMLInvalidChars on any hit and cleared only by ClearVariables. It therefore
        /// tells whether any item name of the current request failed the check; ReadXML itself
        /// carries on and still returns true.
        /// </summary>
        public static bool InvalidCharsFound = false;
        /// <summary>
        /// Uuid of the last request ReadXML fully parsed. ClearVariables does not touch it, so it
        /// outlives each new XmlHandler. Only back-to-back repeats are caught: once a request with
        /// another Uuid is accepted, the older Uuid passes again.
        /// </summary>
        static string LatestUUIDValue = string.Empty;
        /// <summary>
        /// Parses amounts with a dot decimal separator and no group separator, whatever the machine
        /// culture. SetCulture fills it in both constructors; the static methods build their own
        /// copy because they cannot reach this instance field.
        /// </summary>
        public NumberFormatInfo formatProvider = new NumberFormatInfo();
        /// <summary>
        /// Matches any run of characters outside the allowed set: ASCII letters, the Unicode range
        /// À to ž, digits, whitespace and the punctuation . , ? + ! % : ( ) _ * / -. A name such as
        /// "Syr 100g" passes, while "A&amp;B" or any text holding a backslash matches.
        /// </summary>
        public static Regex _invalidXMLChars = new Regex(@"[^a-zA-ZÀ-ž0-9.,?+!%:)(_*\/\-\s]+", RegexOptions.Compiled);
        /// <summary>
        /// Raw request text handed to the constructor; ReadXML and GetAuthDataFromFile parse it.
        /// ClearVariables empties it, so the one-argument constructor must assign it after that
        /// call.
        /// </summary>
        private string xmldata;
        public static string ReceiptTypeValue = String.Empty;
        public static string ReceiptNumberValue = String.Empty;
        public static string UuidValue = String.Empty;
        /// <summary>
        /// The amount and tax fields default to the text "0.00" rather than empty, so BuildXML can
        /// copy them into ReceiptData even when the request left them out.
        /// </summary>
        public static string AmountValue = "0.00";
        public static string TaxBaseBasicValue = "0.00";
        public static string BasicVatAmountValue = "0.00";
        public static string ReducedVatAmountValue = "0.00";
        public static string TaxBaseReducedValue = "0.00";
        public static string TaxFreeAmountValue = "0.00";
        /// <summary>
        /// An empty paragon number means BuildXML adds no IssueDate, Paragon or ParagonNumber
        /// attributes to ReceiptData.
        /// </summary>
        public static string ParagonNumberValue = String.Empty;
        public static string InvoiceNumberValue = String.Empty;
        public static string IntReceiptNumberValue = String.Empty;
        public static string VystavilValue = String.Empty;
        /// <summary>
        /// ReadXML overwrites this with the customer id type and id joined by a space when
        /// CustomerId is present, and BuildXML prints it after "Zákazník: " in PrintParams.
        /// </summary>
        public static string ZakaznikValue = String.Empty;
        public static string CustomerIDValue = String.Empty;
        public static string CustomerTypeValue = String.Empty;
        public static string IssueDate = String.Empty;
        /// <summary>
        /// Copied into the store ids element of every line that CreateVydajka writes.
        /// </summary>
        public static string StoreID = String.Empty;
        /// <summary>
        /// One row per ekasa Item, filled by ReadXML: 0 name, 1 ItemType, 2 quantity, 3 VAT rate as
        /// a whole number, 4 UnitPrice, 5 Price, 6 ReferenceReceiptId, 7 text after the last comma
        /// of the name, 8 VoucherNumber, 9 Code, 10 payVAT. Columns 6 and 8 are set only for some
        /// item types and stay null otherwise.
        /// </summary>
        public static string[,] items;
        /// <summary>
        /// Payment amounts as text: slot 0 holds HO, slot 1 KA and slot 2 ST, which BuildXML emits
        /// as Paycash, Paycard and Paystr. ClearVariables replaces it with a three-slot array whose
        /// slots are null until ReadXML, CreateVyber or CreateVklad fill them.
        /// </summary>
        public static string[] payment = new string[4];
        /// <summary>
        /// Card terminal result; null means no card details are printed. ClearVariables nulls it,
        /// so it must be assigned after the handler is constructed and before BuildXML for the
        /// Card, TID, AID, AC and SN attributes to appear.
        /// </summary>
        public static NexoPaymentResponse nexo = null;
        public static string ChangeValue = String.Empty;
        public static string RoundingValue = String.Empty;
        public static string BeforeHeaderValue = String.Empty;
        public static string AfterHeaderValue = String.Empty;
        public static string BeforeFooterValue = String.Empty;
        public static string AfterFooterValue = String.Empty;

        /// <summary>
        /// Wipes all static receipt state before storing the text, so constructing any new handler
        /// discards what a previous ReadXML left. The order matters: ClearVariables also empties
        /// xmldata, so the assignment has to come after it.
        /// </summary>
        public XmlHandler(string xmldata)
        {
            ClearVariables();
            this.xmldata = xmldata;
            SetCulture();
        }


        /// <summary>
        /// Handler without input text, for the builder methods. ReadXML on it fails to parse the
        /// empty string and returns false after showing the error; GetAuthDataFromFile returns an
        /// empty list.
        /// </summary>
        public XmlHandler()
        {
            ClearVariables();
            SetCulture();
        }

        /// <summary>
        /// With this format "12.50" parses to 12.5 on any machine, independent of the Windows
        /// regional decimal separator.
        /// </summary>
        private void SetCulture()
        {
            formatProvider.NumberDecimalSeparator = ".";
            formatProvider.NumberGroupSeparator = string.Empty;
        }

        /// <summary>
        /// Returns true and raises InvalidCharsFound when the text contains a disallowed run. With
        /// useWarning left at true it also shows a blocking warning dialog quoting the text. It
        /// never clears the flag, so one bad name keeps it set for the rest of the request.
        /// </summary>
        public static bool CheckXMLInvalidChars(string text, bool useWarning = true)
        {
            if (_invalidXMLChars.IsMatch(text))
            {
                if (useWarning) MessageBox.Show("V názve položky (" + text + ") sa vyskytujú zakázané znaky !\nPovolené znaky sú: (.,?+!%:_*\\/-)", "Zakázané znaky v položke", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                InvalidCharsFound = true;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Renders the input as a C# string literal and strips its double quotes, which turns
        /// control characters into backslash escapes. A name holding a tab comes back as a
        /// backslash followed by t; the backslash is outside the allowed set, so ReadXML's check
        /// flags it, where the raw tab, being whitespace, would have passed. A double quote
        /// likewise leaves a lone backslash behind.
        /// </summary>
        public static string ToLiteral(string input)
        {
            using (var writer = new StringWriter())
            {
                using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                {
                    provider.GenerateCodeFromExpression(new CodePrimitiveExpression(input), writer, null);
                    return writer.ToString().Replace("\"", string.Empty);
                }
            }
        }
        /// <summary>
        /// Resets every per-request static field to its default, including the invalid-character
        /// flag, the card result and the item table. LatestUUIDValue is the exception and keeps its
        /// value.
        /// </summary>
        public void ClearVariables()
        {
            this.xmldata = String.Empty;
            InvalidCharsFound = false;
            ReceiptTypeValue = String.Empty;
            ReceiptNumberValue = String.Empty;
            UuidValue = String.Empty;
            AmountValue = "0.00";
            TaxBaseBasicValue = "0.00";
            BasicVatAmountValue = "0.00";
            ReducedVatAmountValue = "0.00";
            TaxBaseReducedValue = "0.00";
            TaxFreeAmountValue = "0.00";
            ParagonNumberValue = String.Empty;
            InvoiceNumberValue = String.Empty;
            IntReceiptNumberValue = String.Empty;
            VystavilValue = String.Empty;
            ZakaznikValue = String.Empty;
            CustomerIDValue = String.Empty;
            CustomerTypeValue = String.Empty;
            IssueDate = String.Empty;
            StoreID = String.Empty;
            // A 0 by 0 table makes the item loops in BuildXML, CreateVydajka and VoucherPayment
            // run zero times.
            items = new string[0, 0];
            // BuildXML calls string methods on each slot, so these null slots must be filled by
            // ReadXML, CreateVyber or CreateVklad before a build.
            payment = new string[3];
            nexo = null;
            ChangeValue = String.Empty;
            RoundingValue = String.Empty;
            BeforeHeaderValue = String.Empty;
            AfterHeaderValue = String.Empty;
            BeforeFooterValue = String.Empty;
            AfterFooterValue = String.Empty;
        }

        /// <summary>
        /// Parses xmldata into the static fields and returns true on success. It returns false both
        /// for a repeated Uuid (silently) and for any exception (logged and shown), and the caller
        /// cannot tell these apart by the result. Attributes read without a null check, such as
        /// ReceiptType, Amount, ItemType, Name, Quantity, UnitPrice, Price and a payment's
        /// PaymentType and Amount, are required; a missing one throws and takes the error path.
        /// </summary>
        public bool ReadXML()
        {
            int index;
            try
            {
                XElement xelement = XElement.Parse(xmldata);
                // Element names are built from whatever namespace the document binds to the ekasa
                // prefix, so the lookups follow the prefix declaration in the input rather than a
                // fixed URI.
                var ns = xelement.GetNamespaceOfPrefix("ekasa");
                XName name = ns + "Header";
                // A request without a Header element leaves headerData null, and the Uuid read
                // below then throws into the catch.
                XElement headerData = xelement.Element(name);
                UuidValue = headerData.Attribute("Uuid") == null ? String.Empty : headerData.Attribute("Uuid").Value;

                // A request counts as a duplicate only when its Uuid is not empty and equals the
                // last Uuid accepted. A request with no Uuid is never rejected here.
                if (LatestUUIDValue.Equals(UuidValue) && !String.IsNullOrEmpty(UuidValue))
                {
                    return false;
                }
                name = ns + "ReceiptData";
                XElement receiptData = xelement.Element(name);
                // ReceiptType and Amount have no fallback, unlike the optional attributes that
                // follow, which default to "0.00" for tax amounts and to empty text otherwise.
                ReceiptTypeValue = receiptData.Attribute("ReceiptType").Value;
                ReceiptNumberValue = receiptData.Attribute("ReceiptNumber") == null ? String.Empty : receiptData.Attribute("ReceiptNumber").Value;
                AmountValue = receiptData.Attribute("Amount").Value;
                BasicVatAmountValue = receiptData.Attribute("BasicVatAmount") == null ? "0.00" : receiptData.Attribute("BasicVatAmount").Value;
                ReducedVatAmountValue = receiptData.Attribute("ReducedVatAmount") == null ? "0.00" : receiptData.Attribute("ReducedVatAmount").Value;
                TaxBaseBasicValue = receiptData.Attribute("TaxBaseBasic") == null ? "0.00" : receiptData.Attribute("TaxBaseBasic").Value;
                TaxBaseReducedValue = receiptData.Attribute("TaxBaseReduced") == null ? "0.00" : receiptData.Attribute("TaxBaseReduced").Value;
                TaxFreeAmountValue = receiptData.Attribute("TaxFreeAmount") == null ? "0.00" : receiptData.Attribute("TaxFreeAmount").Value;
                ParagonNumberValue = receiptData.Attribute("ParagonNumber") == null ? String.Empty : receiptData.Attribute("ParagonNumber").Value;
                InvoiceNumberValue = receiptData.Attribute("InvoiceNumber") == null ? String.Empty : receiptData.Attribute("InvoiceNumber").Value;
                IntReceiptNumberValue = receiptData.Attribute("IntReceiptNumber") == null ? String.Empty : receiptData.Attribute("IntReceiptNumber").Value;
                ZakaznikValue = receiptData.Attribute("Zakaznik") == null ? String.Empty : receiptData.Attribute("Zakaznik").Value;
                VystavilValue = receiptData.Attribute("Vystavil") == null ? String.Empty : receiptData.Attribute("Vystavil").Value;
                ChangeValue = receiptData.Attribute("Change") == null ? String.Empty : receiptData.Attribute("Change").Value;
                CustomerIDValue = receiptData.Attribute("CustomerId") == null ? String.Empty : receiptData.Attribute("CustomerId").Value;
                CustomerTypeValue = receiptData.Attribute("CustomerIdType") == null ? String.Empty : receiptData.Attribute("CustomerIdType").Value;
                RoundingValue = receiptData.Attribute("Rounding") == null ? String.Empty : receiptData.Attribute("Rounding").Value;
                IssueDate = receiptData.Attribute("IssueDate") == null ? String.Empty : receiptData.Attribute("IssueDate").Value;
                StoreID = receiptData.Attribute("StoreId") == null ? String.Empty : receiptData.Attribute("StoreId").Value;
                // Example: CustomerIdType "T" and CustomerId "123" give ZakaznikValue "T 123",
                // replacing any Zakaznik attribute. With an empty CustomerId the Zakaznik
                // attribute is kept as read.
                if (!String.IsNullOrEmpty(CustomerIDValue))
                    ZakaznikValue = CustomerTypeValue + " " + CustomerIDValue;
                name = ns + "Item";
                index = 0;
                // The text is parsed a second time as an XDocument. Descendants finds Item
                // elements at any depth, and the array height is their count, so index never runs
                // past the last row.
                XDocument doc = XDocument.Parse(xmldata);
                items = new string[doc.Root.Descendants(name).Count(), 11];
                doc.Root.Descendants(name).ToList().ForEach(delegate (XElement element)
                {
                    // K items whose name contains Zlava or Zľava are renamed: both spellings
                    // become Prirážka and every hyphen is dropped, so "Zlava -10%" becomes
                    // "Prirážka 10%". These rows get no unit text.
                    if (element.Attribute("ItemType").Value.Equals("K") && (element.Attribute("Name").Value.Contains("Zlava") || element.Attribute("Name").Value.Contains("Zľava")))
                    {
                        items[index, 0] = element.Attribute("Name").Value.Replace("Zlava", "Prirážka").Replace("Zľava", "Prirážka").Replace("-", string.Empty);
                        items[index, 7] = string.Empty;
                    }
                    else
                    {

                        // The unit is the part after the last comma when there is one. For
                        // "Mlieko,l" Split ends with "l", which differs from the whole name, so
                        // column 7 is "l" and column 0 drops ",l" to "Mlieko". A name without a
                        // comma splits to itself, so column 7 stays empty and the name is kept.
                        items[index, 7] = (element.Attribute("Name").Value.Split(',').Last()) == (element.Attribute("Name").Value)
                            ? string.Empty
                            : element.Attribute("Name").Value.Split(',').Last();

                        items[index, 0] = element.Attribute("Name").Value.Replace("," + items[index, 7], string.Empty);
                    }

                    items[index, 1] = element.Attribute("ItemType").Value;
                    // Drops the final character of Quantity, so "2.000" becomes "2.00". An empty
                    // Quantity makes Remove receive -1 and throw, ending in the catch.
                    items[index, 2] = element.Attribute("Quantity").Value.Remove(element.Attribute("Quantity").Value.Length - 1);
                    items[index, 3] = element.Attribute("VatRate") == null ? "0.00" : element.Attribute("VatRate").Value;
                    // A missing VatRate counts as "0.00". The rate is parsed with the dot format
                    // and rewritten with N0, so "20.00" becomes "20" and "10.00" becomes "10", the
                    // exact strings CreateVydajka maps to its rate names.
                    items[index, 3] = double.Parse(items[index, 3], formatProvider).ToString("N0");
                    items[index, 4] = element.Attribute("UnitPrice").Value;
                    // UnitPrice and Price are copied as text, unparsed, so BuildXML and
                    // CreateVydajka pass on exactly what the request sent.
                    items[index, 5] = element.Attribute("Price").Value;
                    // Only "V" and "O" items read ReferenceReceiptId into column 6. For other
                    // types, column 6 stays unset.
                    if (element.Attribute("ItemType").Value.Equals("V") || element.Attribute("ItemType").Value.Equals("O"))
                        items[index, 6] = element.Attribute("ReferenceReceiptId") == null ? String.Empty : element.Attribute("ReferenceReceiptId").Value;
                    else if (element.Attribute("ItemType").Value.Equals("Z")) 
                    {
                        // Z items keep their full name, commas included, and get no unit text,
                        // replacing the split made above.
                        items[index, 7] = String.Empty;
                        items[index, 0] = element.Attribute("Name").Value;
                    }
                    else if (element.Attribute("ItemType").Value.Equals("VP"))
                    {
                        // Only VP rows fill column 8; BuildXML reads it back for the same type
                        // only.
                        items[index, 8] = element.Attribute("VoucherNumber") == null ? string.Empty : element.Attribute("VoucherNumber").Value;
                    }
                    // BuildXML does not emit Code or payVAT; CreateVydajka writes them as the EAN
                    // and payVAT of each issue-slip line.
                    items[index, 9] = element.Attribute("Code") == null ? String.Empty : element.Attribute("Code").Value;
                    items[index, 10] = element.Attribute("payVAT") == null ? string.Empty : element.Attribute("payVAT").Value;

                    // The check runs on the raw Name attribute, not on the cleaned column 0. A hit
                    // only sets InvalidCharsFound and may warn; the item stays in the table and
                    // parsing goes on.
                    CheckXMLInvalidChars(ToLiteral(element.Attribute("Name").Value));
                    index++;
                }
                );

                name = ns + "Payment";
                index = 0;
                // All three slots start at "0.00", so a request without a payment of some type
                // still leaves BuildXML a value to compare.
                payment[0] = "0.00";
                payment[1] = "0.00";
                payment[2] = "0.00";
                doc.Root.Descendants(name).ToList().ForEach(delegate (XElement element)
                {
                    // Only HO, KA and ST are recorded and other payment types are skipped. Two
                    // payments of the same type do not add up: the later Amount replaces the
                    // earlier one.
                    string pt = element.Attribute("PaymentType").Value;
                    if (pt.Equals("HO"))
                        payment[0] = element.Attribute("Amount").Value;
                    else if (pt.Equals("KA"))
                        payment[1] = element.Attribute("Amount").Value;
                    else if (pt.Equals("ST"))
                        payment[2] = element.Attribute("Amount").Value;
                    index++;
                }
                );
                // The Uuid is remembered only once the whole request has parsed, so a request that
                // failed to parse can be sent again with the same Uuid.
                LatestUUIDValue = UuidValue;
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, from malformed XML to a missing required attribute, ends here: it
                // is logged, shown to the user and reported as false.
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                // sql.Get returns an array whose element 1 is an on/off flag as text; only the
                // exact string "true" adds the stack trace to the dialog.
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return false;
            }
        }

        /// <summary>
        /// Always uses a dot and exactly two decimals regardless of culture: 12.5 gives "12.50" and
        /// 3.14159 gives "3.14".
        /// </summary>
        public static string formatDouble(double d)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F2}", d);
        }

        /// <summary>
        /// Assembles a RegisterReceiptRequest from the static state and settings: an empty Header,
        /// PrintParams carrying print-only data, then ReceiptData with its Items. Returns the
        /// indented XML text, or an empty string after logging and showing any exception.
        /// </summary>
        public string BuildXML()
        {
            // The settings object is created before the try so the catch can still read
            // DeveloperMode from it.
            SQLDriver sql = new SQLDriver();
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = xmldoc.DocumentElement;
            // The document is still empty, so DocumentElement is null and InsertBefore with a null
            // reference node appends; the declaration becomes the first child, ahead of the
            // request element added next.
            xmldoc.InsertBefore(dec, root);
            try
            {
                string xmlns = "http://financnasprava.sk/ekasa/schema/v2";
                XmlElement request = xmldoc.CreateElement("RegisterReceiptRequest");
                XmlAttribute attr = xmldoc.CreateAttribute("xmlns:ekasa");
                attr.Value = xmlns;
                request.Attributes.Append(attr);
                xmldoc.AppendChild(request);

                XmlElement header = xmldoc.CreateElement("Header");
                request.AppendChild(header);


                XmlElement printParams = xmldoc.CreateElement("PrintParams");
                XmlAttribute BeforeHeader = xmldoc.CreateAttribute("BeforeHeader");
                XmlAttribute AfterHeader = xmldoc.CreateAttribute("AfterHeader");
                XmlAttribute BeforeFooter = xmldoc.CreateAttribute("BeforeFooter");
                BeforeHeader.Value = "TEXT PRED HEADROM";
                AfterHeader.Value = "TEXT ZA HEADROM";
                BeforeFooter.Value = "TEXT PRED FOOTROM";

                // For each optional print setting, element 1 is the enable flag and element 0 the
                // text. AfterFooter is copied verbatim when enabled.
                string[] configData = sql.Get("AfterFooter");
                if (configData[1] == "true")
                {
                    XmlAttribute AfterFooter = xmldoc.CreateAttribute("AfterFooter");
                    AfterFooter.Value = configData[0];
                    printParams.Attributes.Append(AfterFooter);
                }

                configData = sql.Get("Vystavil");
                // A Vystavil value from the request wins over the configured one: the setting is
                // used only when enabled and the request gave none, and with neither no attribute
                // is added. Both paths prefix the text with "Vystavil: ".
                if (configData[1] == "true" && String.IsNullOrEmpty(VystavilValue))
                {
                    XmlAttribute Vystavil = xmldoc.CreateAttribute("Vystavil");
                    Vystavil.Value = "Vystavil: " + configData[0];
                    printParams.Attributes.Append(Vystavil);
                }
                else if (!String.IsNullOrEmpty(VystavilValue))
                {
                    XmlAttribute Vystavil = xmldoc.CreateAttribute("Vystavil");
                    Vystavil.Value = "Vystavil: " + VystavilValue;
                    printParams.Attributes.Append(Vystavil);
                }

                configData = sql.Get("Zakaznik");
                // Same precedence as Vystavil: the request value, possibly the customer type and
                // id joined by ReadXML, wins over the enabled setting, and both are prefixed with
                // "Zákazník: ".
                if (configData[1] == "true" && String.IsNullOrEmpty(ZakaznikValue))
                {
                    XmlAttribute Zakaznik = xmldoc.CreateAttribute("Zakaznik");
                    Zakaznik.Value = "Zákazník: " + configData[0];
                    printParams.Attributes.Append(Zakaznik);
                }
                else if (!String.IsNullOrEmpty(ZakaznikValue))
                {
                    XmlAttribute Zakaznik = xmldoc.CreateAttribute("Zakaznik");
                    Zakaznik.Value = "Zákazník: " + ZakaznikValue;
                    printParams.Attributes.Append(Zakaznik);
                }
                bool voucherPayment = false;
                var cashChange = 0.0;
                // Pay attributes are suppressed only when some payment slot contains a minus sign
                // and at least one item has type VP. A negative payment without a VP item, or a VP
                // item with no negative payment, still prints them.
                if (payment.Any(x => x.Contains("-")))
                {
                    if (VoucherPayment())
                    {
                        voucherPayment = true;
                    }
                }
                // A slot is printed unless its text is exactly "0.00", so "0" or "0.0" would still
                // print, as "0.00". The value is parsed with the dot format and reformatted, so
                // "12.5" prints as "12.50".
                if (!payment[0].Equals("0.00") && !voucherPayment)
                {
                    XmlAttribute paycash = xmldoc.CreateAttribute("Paycash");
                    paycash.Value = formatDouble(double.Parse(payment[0], formatProvider) + cashChange);
                    printParams.Attributes.Append(paycash);
                }
                if (!payment[1].Equals("0.00") && !voucherPayment)
                {
                    XmlAttribute paycard = xmldoc.CreateAttribute("Paycard");
                    paycard.Value = formatDouble(double.Parse(payment[1], formatProvider) + cashChange);
                    printParams.Attributes.Append(paycard);
                }
                if (!payment[2].Equals("0.00") && !voucherPayment)
                {
                    XmlAttribute paystr = xmldoc.CreateAttribute("Paystr");
                    paystr.Value = formatDouble(double.Parse(payment[2], formatProvider) + cashChange);
                    printParams.Attributes.Append(paystr);
                }
                // Change and Rounding are printed only when the request carried them, reformatted
                // to two decimals; a value that does not parse throws and the whole build returns
                // an empty string.
                if (!string.IsNullOrEmpty(ChangeValue))
                {
                    XmlAttribute change = xmldoc.CreateAttribute("Change");
                    change.Value = formatDouble(double.Parse(ChangeValue, formatProvider));
                    printParams.Attributes.Append(change);
                }
                if (!string.IsNullOrEmpty(RoundingValue))
                {
                    XmlAttribute rounding = xmldoc.CreateAttribute("Rounding");
                    rounding.Value = formatDouble(double.Parse(RoundingValue, formatProvider));
                    printParams.Attributes.Append(rounding);
                }
                // Every step of this property chain must be non-null; a response lacking, for
                // example, the card data throws and the build ends in the catch.
                if (nexo != null)
                {
                    XmlAttribute Card = xmldoc.CreateAttribute("Card");
                    XmlAttribute TID = xmldoc.CreateAttribute("TID");
                    XmlAttribute AID = xmldoc.CreateAttribute("AID");
                    XmlAttribute AC = xmldoc.CreateAttribute("AC");
                    XmlAttribute SN = xmldoc.CreateAttribute("SN");
                    // The application name is echoed to the console before the Card value is built
                    // from it and the masked card number.
                    Console.WriteLine(nexo.SaleToPOIResponse.PaymentResponse.PaymentResult.ProprietaryTags.ApplicationName);
                    Card.Value = nexo.SaleToPOIResponse.PaymentResponse.PaymentResult.ProprietaryTags.ApplicationName + " " + nexo.SaleToPOIResponse.PaymentResponse.PaymentResult.PaymentInstrumentData.CardData.MaskedPan;
                    printParams.Attributes.Append(Card);
                    TID.Value = nexo.SaleToPOIResponse.PaymentResponse.SaleData.SaleTransactionID.TransactionID;
                    printParams.Attributes.Append(TID);
                    AID.Value = nexo.SaleToPOIResponse.PaymentResponse.PaymentResult.ProprietaryTags.Aid;
                    printParams.Attributes.Append(AID);
                    AC.Value = nexo.SaleToPOIResponse.PaymentResponse.PaymentResult.ProprietaryTags.AuthorizationCode;
                    printParams.Attributes.Append(AC);
                    SN.Value = nexo.SaleToPOIResponse.PaymentResponse.PaymentResult.ProprietaryTags.SequenceNumber;
                    printParams.Attributes.Append(SN);
                }
                //Pidany atribut
                XmlAttribute internCounter = xmldoc.CreateAttribute("IntCisloDokladu");
                // Added on every build, as an empty attribute when the request had no
                // ReceiptNumber.
                internCounter.Value = ReceiptNumberValue;
                printParams.Attributes.Append(internCounter);


                // UseReverse and UseLogo are on/off settings: when enabled the attribute is added
                // with a carriage return as its value, otherwise it is left out entirely.
                if (sql.Get("UseReverse")[1].Equals("true"))
                {
                    XmlAttribute reverse = xmldoc.CreateAttribute("UseReverse");
                    reverse.Value = "\r";
                    printParams.Attributes.Append(reverse);
                }
                //Logo check
                if (sql.Get("UseLogo")[1].Equals("true"))
                {
                    XmlAttribute logo = xmldoc.CreateAttribute("UseLogo");
                    logo.Value = "\r";
                    printParams.Attributes.Append(logo);
                }
                // Appending PrintParams here places it after Header and before ReceiptData in the
                // output.
                request.AppendChild(printParams);

                XmlElement receiptData = xmldoc.CreateElement("ReceiptData");
                XmlAttribute amount = xmldoc.CreateAttribute("Amount");
                amount.Value = AmountValue;
                XmlAttribute receiptType = xmldoc.CreateAttribute("ReceiptType");
                receiptType.Value = ReceiptTypeValue;
                // VK and VY receipts carry only Amount and ReceiptType. UF receipts add
                // InvoiceNumber; every other type adds the five VAT and tax attributes and, when
                // given, the customer id pair. The last two branches both add IssueDate, Paragon
                // and ParagonNumber when a paragon number exists.
                if (!ReceiptTypeValue.Equals("VK") && !ReceiptTypeValue.Equals("VY"))
                {
                    if (ReceiptTypeValue.Equals("UF"))
                    {
                        XmlAttribute invoiceNumber = xmldoc.CreateAttribute("InvoiceNumber");
                        invoiceNumber.Value = InvoiceNumberValue;
                        receiptData.Attributes.Append(invoiceNumber);
                        if (!ParagonNumberValue.Equals(String.Empty))
                        {
                            XmlAttribute issueDate = xmldoc.CreateAttribute("IssueDate");
                            // IssueDate is the local time at build time from getDate, not a value
                            // taken from the request.
                            issueDate.Value = getDate();
                            XmlAttribute paragon = xmldoc.CreateAttribute("Paragon");
                            paragon.Value = "true";
                            XmlAttribute paragonNumber = xmldoc.CreateAttribute("ParagonNumber");
                            paragonNumber.Value = ParagonNumberValue;
                            receiptData.Attributes.Append(issueDate);
                            receiptData.Attributes.Append(paragon);
                            receiptData.Attributes.Append(paragonNumber);
                        }
                    }
                    else //Typ bloku nieje = UF
                    {
                        // The five tax values are written as the text ReadXML stored, "0.00" for
                        // any the request omitted, without reformatting.
                        XmlAttribute basicVatAmount = xmldoc.CreateAttribute("BasicVatAmount");
                        basicVatAmount.Value = BasicVatAmountValue;
                        XmlAttribute reducedVatAmount = xmldoc.CreateAttribute("ReducedVatAmount");
                        reducedVatAmount.Value = ReducedVatAmountValue;
                        XmlAttribute taxBaseBasic = xmldoc.CreateAttribute("TaxBaseBasic");
                        taxBaseBasic.Value = TaxBaseBasicValue;
                        XmlAttribute taxBaseReduced = xmldoc.CreateAttribute("TaxBaseReduced");
                        taxBaseReduced.Value = TaxBaseReducedValue;
                        XmlAttribute taxFreeAmount = xmldoc.CreateAttribute("TaxFreeAmount");
                        taxFreeAmount.Value = TaxFreeAmountValue;
                        receiptData.Attributes.Append(basicVatAmount);
                        receiptData.Attributes.Append(reducedVatAmount);
                        receiptData.Attributes.Append(taxBaseBasic);
                        receiptData.Attributes.Append(taxBaseReduced);
                        receiptData.Attributes.Append(taxFreeAmount);
                        if (!ParagonNumberValue.Equals(String.Empty))
                        {
                            XmlAttribute issueDate = xmldoc.CreateAttribute("IssueDate");
                            issueDate.Value = getDate();
                            XmlAttribute paragon = xmldoc.CreateAttribute("Paragon");
                            paragon.Value = "true";
                            XmlAttribute paragonNumber = xmldoc.CreateAttribute("ParagonNumber");
                            paragonNumber.Value = ParagonNumberValue;
                            receiptData.Attributes.Append(issueDate);
                            receiptData.Attributes.Append(paragon);
                            receiptData.Attributes.Append(paragonNumber);
                        }
                        // The raw customer id and its type are sent as separate attributes here,
                        // while PrintParams carries the joined form.
                        if (!String.IsNullOrEmpty(CustomerIDValue))
                        {
                            XmlAttribute cId = xmldoc.CreateAttribute("CustomerId");
                            cId.Value = CustomerIDValue;
                            receiptData.Attributes.Append(cId);
                            XmlAttribute cType = xmldoc.CreateAttribute("CustomerIdType");
                            cType.Value = CustomerTypeValue;
                            receiptData.Attributes.Append(cType);
                        }
                    }
                }
                // Amount and ReceiptType are appended after the type-specific attributes, so they
                // come last in ReceiptData.
                receiptData.Attributes.Append(amount);
                receiptData.Attributes.Append(receiptType);

                // The Items element is added even when the table is empty, giving an empty Items
                // node.
                XmlElement itemsNode = xmldoc.CreateElement("Items");
                receiptData.AppendChild(itemsNode);

                //Create 1.level nodes
                for (int i = 0; i < items.GetLength(0); i++)
                {
                    // Columns 0, 1, 2, 3 and 5 become Name, ItemType, Quantity, VatRate and Price,
                    // while column 4 (UnitPrice) and column 7 (the unit text) go to a child
                    // ItemPrintParams as JCena and MJ. ReferenceReceiptId and VoucherNumber are
                    // appended first, so they precede Name in attribute order.
                    XmlElement item = xmldoc.CreateElement("Item");
                    XmlAttribute name = xmldoc.CreateAttribute("Name");
                    name.Value = items[i, 0];
                    XmlAttribute itemType = xmldoc.CreateAttribute("ItemType");
                    itemType.Value = items[i, 1];
                    XmlAttribute quantity = xmldoc.CreateAttribute("Quantity");
                    quantity.Value = items[i, 2];
                    XmlAttribute vatRate = xmldoc.CreateAttribute("VatRate");
                    vatRate.Value = items[i, 3];
                    XmlAttribute price = xmldoc.CreateAttribute("Price");
                    price.Value = items[i, 5];
                    // ReadXML fills column 6 for both "V" and "O" items.
                    if (items[i, 1].Equals("V") || items[i, 1].Equals("O"))
                    {
                        XmlAttribute refReceiptId = xmldoc.CreateAttribute("ReferenceReceiptId");
                        refReceiptId.Value = items[i, 6];
                        item.Attributes.Append(refReceiptId);
                    }
                    if (items[i, 1].Equals("VP"))
                    {
                        XmlAttribute voucherNumber = xmldoc.CreateAttribute("VoucherNumber");
                        voucherNumber.Value = items[i, 8];
                        item.Attributes.Append(voucherNumber);
                    }
                    item.Attributes.Append(name);
                    item.Attributes.Append(itemType);
                    item.Attributes.Append(quantity);
                    item.Attributes.Append(vatRate);
                    item.Attributes.Append(price);
                    XmlElement itemPrintParams = xmldoc.CreateElement("ItemPrintParams");
                    XmlAttribute mj = xmldoc.CreateAttribute("MJ");
                    mj.Value = items[i, 7];
                    itemPrintParams.Attributes.Append(mj);
                    XmlAttribute jc = xmldoc.CreateAttribute("JCena");
                    jc.Value = items[i, 4];
                    itemPrintParams.Attributes.Append(jc);
                    item.AppendChild(itemPrintParams);

                    itemsNode.AppendChild(item);
                }
                request.AppendChild(receiptData);

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                // Indented output; CreateVyber and CreateVklad write theirs without this setting.
                xw.Formatting = Formatting.Indented;
                xmldoc.WriteTo(xw);
                return sw.ToString();
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Callers must treat the empty string as a failed build; the error has already
                // been logged and shown.
                return string.Empty;
            }

        }
        /// <summary>
        /// Builds the reply by string concatenation: a declaration followed by okp and receiptId
        /// elements side by side, with both values inserted verbatim.
        /// </summary>
        public string CreateResponse(string UIDValue, string OKPValue)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><okp>" + OKPValue + "</okp><receiptId>" + UIDValue + "</receiptId>";
        }
        /// <summary>
        /// Writes a RegisterReceiptResponse to the file named by the PohodaOut setting, replacing
        /// any earlier file. Code 201 means success: EkasaErrorCode "0" and Success "true"; any
        /// other code is written as its number with Success "false". The ProtocolID read happens
        /// before the try, so a failure there is not caught here.
        /// </summary>
        public void CreateResponseToPohoda(string UUIDValue, string UIDValue, string OKPValue, int code)
        {
            SQLDriver sql = new SQLDriver();
            string[] data = sql.Get("ProtocolID");

            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
            XmlElement root = xmldoc.DocumentElement;
            xmldoc.InsertBefore(dec, root);
            try
            {
                string ekasaNS = "ekasa";
                string xmlns = "http://www.stormware.cz/schema/version_2/ekasa.xsd";
                // The root, Header and ReceiptData are created in the namespace under the ekasa
                // prefix, while their attributes are plain unprefixed names.
                XmlElement request = xmldoc.CreateElement(ekasaNS, "RegisterReceiptResponse", xmlns);
                XmlAttribute attr = xmldoc.CreateAttribute("xmlns:ekasa");
                attr.Value = xmlns;
                request.Attributes.Append(attr);
                xmldoc.AppendChild(request);

                XmlElement header = xmldoc.CreateElement(ekasaNS, "Header", xmlns);
                XmlAttribute error = xmldoc.CreateAttribute("EkasaErrorCode");

                if (code == 201)
                {
                    error.Value = "0";
                }
                else
                {
                    error.Value = code.ToString();
                }

                XmlAttribute protoID = xmldoc.CreateAttribute("ProtocolID");
                // Element 0 of the ProtocolID setting is its value.
                protoID.Value = data[0];
                XmlAttribute reqUuid = xmldoc.CreateAttribute("RequestUuid");
                reqUuid.Value = UUIDValue;
                XmlAttribute version = xmldoc.CreateAttribute("Version");
                version.Value = "1.0";
                XmlAttribute success = xmldoc.CreateAttribute("Success");
                if (code == 201)
                {
                    success.Value = "true";
                }
                else
                {
                    success.Value = "false";
                }
                header.Attributes.Append(error);
                header.Attributes.Append(protoID);
                header.Attributes.Append(reqUuid);
                header.Attributes.Append(version);
                header.Attributes.Append(success);
                request.AppendChild(header);

                XmlElement receiptData = xmldoc.CreateElement(ekasaNS, "ReceiptData", xmlns);
                XmlAttribute id = xmldoc.CreateAttribute("Id");
                // The receipt id and OKP are written as received, with no check for empty values.
                id.Value = UIDValue;
                XmlAttribute okp = xmldoc.CreateAttribute("OKP");
                okp.Value = OKPValue;
                receiptData.Attributes.Append(id);
                receiptData.Attributes.Append(okp);
                request.AppendChild(receiptData);
                data = sql.Get("PohodaOut");
                // Save writes to whatever path the setting holds; an empty or invalid path throws
                // into the catch.
                xmldoc.Save(data[0]);
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                data = sql.Get("DeveloperMode");
                if (data[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// Same header layout and 201 rule as CreateResponseToPohoda, but the root is
        /// RegisterHardwareResponse and no ReceiptData follows. Being static, it can answer a
        /// hardware command without a parsed receipt.
        /// </summary>
        public static void CreateHardwareResponseToPohoda(string UUIDValue, int code)
        {
            SQLDriver sql = new SQLDriver();
            string[] data = sql.Get("ProtocolID");

            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
            XmlElement root = xmldoc.DocumentElement;
            xmldoc.InsertBefore(dec, root);
            try
            {
                string ekasaNS = "ekasa";
                string xmlns = "http://www.stormware.cz/schema/version_2/ekasa.xsd";
                XmlElement request = xmldoc.CreateElement(ekasaNS, "RegisterHardwareResponse", xmlns);
                XmlAttribute attr = xmldoc.CreateAttribute("xmlns:ekasa");
                attr.Value = xmlns;
                request.Attributes.Append(attr);
                xmldoc.AppendChild(request);

                XmlElement header = xmldoc.CreateElement(ekasaNS, "Header", xmlns);
                XmlAttribute error = xmldoc.CreateAttribute("EkasaErrorCode");

                if (code == 201)
                {
                    error.Value = "0";
                }
                else
                {
                    error.Value = code.ToString();
                }

                XmlAttribute protoID = xmldoc.CreateAttribute("ProtocolID");
                protoID.Value = data[0];
                XmlAttribute reqUuid = xmldoc.CreateAttribute("RequestUuid");
                reqUuid.Value = UUIDValue;
                XmlAttribute version = xmldoc.CreateAttribute("Version");
                version.Value = "1.0";
                XmlAttribute success = xmldoc.CreateAttribute("Success");
                if (code == 201)
                {
                    success.Value = "true";
                }
                else
                {
                    success.Value = "false";
                }
                header.Attributes.Append(error);
                header.Attributes.Append(protoID);
                header.Attributes.Append(reqUuid);
                header.Attributes.Append(version);
                header.Attributes.Append(success);
                request.AppendChild(header);

                data = sql.Get("PohodaOut");
                xmldoc.Save(data[0]);
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                data = sql.Get("DeveloperMode");
                if (data[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Format error code which is used for pohoda!
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static int ParseErrorCode(int code)
        {
            // If the decimal text contains "00" anywhere, the last '0' character of the whole
            // number is removed. Examples: 1004 gives 104, 400 gives 40, 1000 gives 100, and 10030
            // gives 1003 because the removed zero is the last one, not one from the pair. Codes
            // without a double zero, such as 201 or 1050, come back unchanged.
            string codeStr = code.ToString();
            if (codeStr.Contains("00"))
            {
                return int.Parse(codeStr.Remove(codeStr.LastIndexOf("0"), 1));
            }
            return code;
        }

        /// <summary>
        /// Create a error xml request for POHODA
        /// </summary>
        /// <param name="UUIDValue"></param>
        /// <param name="code"></param>
        public static void CreateErrorResponseToPohoda(string UUIDValue, int code)
        {
            SQLDriver sql = new SQLDriver();
            string[] enablePohoda = sql.Get("EnablePohoda");
            // Does nothing unless the EnablePohoda flag is "true". Unlike CreateResponseToPohoda
            // it passes the code through ParseErrorCode, always writes Success "false", even for
            // 201, and leaves the ReceiptData Id and OKP empty.
            if (enablePohoda[1].Equals("true"))
            {
                string[] data = sql.Get("ProtocolID");

                XmlDocument xmldoc = new XmlDocument();
                XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
                XmlElement root = xmldoc.DocumentElement;
                xmldoc.InsertBefore(dec, root);
                try
                {
                    // The converted code is what lands in EkasaErrorCode, e.g. an incoming 1004 is
                    // written as 104.
                    code = ParseErrorCode(code);

                    string ekasaNS = "ekasa";
                    string xmlns = "http://www.stormware.cz/schema/version_2/ekasa.xsd";
                    XmlElement request = xmldoc.CreateElement(ekasaNS, "RegisterReceiptResponse", xmlns);
                    XmlAttribute attr = xmldoc.CreateAttribute("xmlns:ekasa");
                    attr.Value = xmlns;
                    request.Attributes.Append(attr);
                    xmldoc.AppendChild(request);

                    XmlElement header = xmldoc.CreateElement(ekasaNS, "Header", xmlns);
                    XmlAttribute error = xmldoc.CreateAttribute("EkasaErrorCode");

                    error.Value = code.ToString();


                    XmlAttribute protoID = xmldoc.CreateAttribute("ProtocolID");
                    protoID.Value = data[0];
                    XmlAttribute reqUuid = xmldoc.CreateAttribute("RequestUuid");
                    reqUuid.Value = UUIDValue;
                    XmlAttribute version = xmldoc.CreateAttribute("Version");
                    version.Value = "1.0";
                    XmlAttribute success = xmldoc.CreateAttribute("Success");
                    success.Value = "false";

                    header.Attributes.Append(error);
                    header.Attributes.Append(protoID);
                    header.Attributes.Append(reqUuid);
                    header.Attributes.Append(version);
                    header.Attributes.Append(success);
                    request.AppendChild(header);

                    XmlElement receiptData = xmldoc.CreateElement(ekasaNS, "ReceiptData", xmlns);
                    XmlAttribute id = xmldoc.CreateAttribute("Id");
                    id.Value = "";
                    XmlAttribute okp = xmldoc.CreateAttribute("OKP");
                    okp.Value = "";

                    receiptData.Attributes.Append(id);
                    receiptData.Attributes.Append(okp);
                    request.AppendChild(receiptData);

                    data = sql.Get("PohodaOut");
                    xmldoc.Save(data[0]);
                }
                catch (Exception ex)
                {
                    new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                    data = sql.Get("DeveloperMode");
                    if (data[1].Equals("true"))
                    {
                        MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Multiplies price by quantity, both parsed with a dot decimal separator, and returns two
        /// decimals: "1.25" and "3" give "3.75". Unparseable input is logged and shown and the
        /// empty string is returned, which callers must treat as failure.
        /// </summary>
        public static string countPrice(string priceString, string qtyString)
        {
            // Static, so it builds its own dot-separated format instead of using the instance
            // formatProvider.
            NumberFormatInfo formatProvider = new NumberFormatInfo();
            formatProvider.NumberDecimalSeparator = ".";
            formatProvider.NumberGroupSeparator = string.Empty;

            try
            {
                double price = double.Parse(priceString, formatProvider);
                double qty = double.Parse(qtyString, formatProvider);
                return formatDouble(price * qty);
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Expects at least three strings in the order key store type, data, certificate alias, the
        /// same order GetAuthDataFromFile returns; a shorter list throws and yields an empty
        /// string. The eu-prefixed elements are written without indentation.
        /// </summary>
        public string BuildAuthificationString(List<string> data)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            XmlElement root = xmldoc.DocumentElement;
            xmldoc.InsertBefore(dec, root);
            try
            {
                string xmlns = "http://financnasprava.sk/ekasa/udaje/schema/v2";
                XmlElement request = xmldoc.CreateElement("eu", "AuthData", xmlns);
                XmlAttribute attr = xmldoc.CreateAttribute("xmlns:eu");
                attr.Value = xmlns;
                request.Attributes.Append(attr);
                xmldoc.AppendChild(request);

                XmlElement keyStoreType = xmldoc.CreateElement("eu", "KeyStoreType", xmlns);
                keyStoreType.InnerText = data[0];
                request.AppendChild(keyStoreType);

                XmlElement dataElement = xmldoc.CreateElement("eu", "Data", xmlns);
                dataElement.InnerText = data[1];
                request.AppendChild(dataElement);

                XmlElement certificateAlias = xmldoc.CreateElement("eu", "CertificateAlias", xmlns);
                certificateAlias.InnerText = data[2];
                request.AppendChild(certificateAlias);

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xmldoc.WriteTo(xw);
                return sw.ToString();
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads KeyStoreType, Data and CertificateAlias from the eu namespace of xmldata into
        /// positions 0, 1 and 2. On failure the list keeps what was read before the error, so a
        /// missing CertificateAlias returns two entries; callers should check Count before
        /// indexing.
        /// </summary>
        public List<string> GetAuthDataFromFile()
        {
            List<string> data = new List<string>();
            try
            {
                XElement xelement = XElement.Parse(xmldata);
                var ns = xelement.GetNamespaceOfPrefix("eu");
                XName name = ns + "KeyStoreType";
                XElement keyStoreType = xelement.Element(name);
                // Inserting at 0, 1 and 2 in sequence behaves like appending, so the positions
                // hold only while every earlier read succeeded.
                data.Insert(0, keyStoreType.Value);

                name = ns + "Data";
                XElement dataElement = xelement.Element(name);
                data.Insert(1, dataElement.Value);

                name = ns + "CertificateAlias";
                XElement certificateAlias = xelement.Element(name);
                data.Insert(2, certificateAlias.Value);

            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return data;
        }


        /// <summary>
        /// Builds a VY receipt request for the given amount and rewrites the static state to match:
        /// ReceiptTypeValue, AmountValue, an empty items table and the whole amount in payment slot
        /// 0 with the others at "0.00". Unlike BuildXML it takes Vystavil only from settings, with
        /// a leading newline, ignores UseReverse and the request values, writes no VAT data or
        /// items, and does not indent the output.
        /// </summary>
        public string CreateVyber(string amount)
        {
            SQLDriver sql = new SQLDriver();
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
            XmlElement root = xmldoc.DocumentElement;
            xmldoc.InsertBefore(dec, root);
            ReceiptTypeValue = "VY";
            AmountValue = amount;
            items = new string[0, 0];
            // The payment slots are written in place, so the array must exist; ClearVariables in
            // the constructor provides it.
            payment[0] = amount;
            payment[1] = "0.00";
            payment[2] = "0.00";

            try
            {
                string xmlns = "http://financnasprava.sk/ekasa/schema/v2";
                XmlElement request = xmldoc.CreateElement("RegisterReceiptRequest");
                XmlAttribute attr = xmldoc.CreateAttribute("xmlns:ekasa");
                attr.Value = xmlns;
                request.Attributes.Append(attr);
                xmldoc.AppendChild(request);

                XmlElement header = xmldoc.CreateElement("Header");
                request.AppendChild(header);


                XmlElement printParams = xmldoc.CreateElement("PrintParams");
                XmlAttribute BeforeHeader = xmldoc.CreateAttribute("BeforeHeader");
                XmlAttribute AfterHeader = xmldoc.CreateAttribute("AfterHeader");
                XmlAttribute BeforeFooter = xmldoc.CreateAttribute("BeforeFooter");
                BeforeHeader.Value = "TEXT PRED HEADROM";
                AfterHeader.Value = "TEXT ZA HEADROM";
                BeforeFooter.Value = "TEXT PRED FOOTROM";

                string[] configData = sql.Get("AfterFooter");
                if (configData[1] == "true")
                {
                    XmlAttribute AfterFooter = xmldoc.CreateAttribute("AfterFooter");
                    AfterFooter.Value = configData[0];
                    printParams.Attributes.Append(AfterFooter);
                }
                configData = sql.Get("Vystavil");
                if (configData[1] == "true")
                {
                    XmlAttribute Vystavil = xmldoc.CreateAttribute("Vystavil");
                    Vystavil.Value = "\nVystavil: " + configData[0];
                    printParams.Attributes.Append(Vystavil);
                }
                //Logo check
                if (sql.Get("UseLogo")[1].Equals("true"))
                {
                    XmlAttribute logo = xmldoc.CreateAttribute("UseLogo");
                    logo.Value = "\r";
                    printParams.Attributes.Append(logo);
                }
                //Pidany atribut
                XmlAttribute internCounter = xmldoc.CreateAttribute("IntCisloDokladu");
                internCounter.Value = ReceiptNumberValue;
                printParams.Attributes.Append(internCounter);
                request.AppendChild(printParams);

                XmlElement receiptData = xmldoc.CreateElement("ReceiptData");
                XmlAttribute amountAttr = xmldoc.CreateAttribute("Amount");
                // The amount text is used as given, with no parsing or two-decimal formatting,
                // both here and in AmountValue.
                amountAttr.Value = amount;
                XmlAttribute receiptType = xmldoc.CreateAttribute("ReceiptType");
                receiptType.Value = "VY";
                receiptData.Attributes.Append(amountAttr);
                receiptData.Attributes.Append(receiptType);
                request.AppendChild(receiptData);

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xmldoc.WriteTo(xw);
                return sw.ToString();
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same layout and side effects as CreateVyber, except that the receipt type written to
        /// both the static state and the ReceiptType attribute is VK.
        /// </summary>
        public string CreateVklad(string amount)
        {
            SQLDriver sql = new SQLDriver();
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
            XmlElement root = xmldoc.DocumentElement;
            xmldoc.InsertBefore(dec, root);
            ReceiptTypeValue = "VK";
            AmountValue = amount;
            items = new string[0, 0];
            payment[0] = amount;
            payment[1] = "0.00";
            payment[2] = "0.00";
            try
            {
                string xmlns = "http://financnasprava.sk/ekasa/schema/v2";
                XmlElement request = xmldoc.CreateElement("RegisterReceiptRequest");
                XmlAttribute attr = xmldoc.CreateAttribute("xmlns:ekasa");
                attr.Value = xmlns;
                request.Attributes.Append(attr);
                xmldoc.AppendChild(request);

                XmlElement header = xmldoc.CreateElement("Header");
                request.AppendChild(header);


                XmlElement printParams = xmldoc.CreateElement("PrintParams");
                XmlAttribute BeforeHeader = xmldoc.CreateAttribute("BeforeHeader");
                XmlAttribute AfterHeader = xmldoc.CreateAttribute("AfterHeader");
                XmlAttribute BeforeFooter = xmldoc.CreateAttribute("BeforeFooter");
                BeforeHeader.Value = "TEXT PRED HEADROM";
                AfterHeader.Value = "TEXT ZA HEADROM";
                BeforeFooter.Value = "TEXT PRED FOOTROM";

                string[] configData = sql.Get("AfterFooter");
                if (configData[1] == "true")
                {
                    XmlAttribute AfterFooter = xmldoc.CreateAttribute("AfterFooter");
                    AfterFooter.Value = configData[0];
                    printParams.Attributes.Append(AfterFooter);
                }
                configData = sql.Get("Vystavil");
                if (configData[1] == "true")
                {
                    XmlAttribute Vystavil = xmldoc.CreateAttribute("Vystavil");
                    Vystavil.Value = "\nVystavil: " + configData[0];
                    printParams.Attributes.Append(Vystavil);
                }
                //Logo check
                if (sql.Get("UseLogo")[1].Equals("true"))
                {
                    XmlAttribute logo = xmldoc.CreateAttribute("UseLogo");
                    logo.Value = "\r";
                    printParams.Attributes.Append(logo);
                }
                //Pidany atribut
                XmlAttribute internCounter = xmldoc.CreateAttribute("IntCisloDokladu");
                internCounter.Value = ReceiptNumberValue;
                printParams.Attributes.Append(internCounter);
                request.AppendChild(printParams);


                XmlElement receiptData = xmldoc.CreateElement("ReceiptData");
                XmlAttribute amountAttr = xmldoc.CreateAttribute("Amount");
                amountAttr.Value = amount;
                XmlAttribute receiptType = xmldoc.CreateAttribute("ReceiptType");
                receiptType.Value = "VK";
                receiptData.Attributes.Append(amountAttr);
                receiptData.Attributes.Append(receiptType);
                request.AppendChild(receiptData);

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xmldoc.WriteTo(xw);
                return sw.ToString();
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns "ERROR" when the text is not well-formed XML, the inner text of the first
        /// ekasa:Command element when one exists, and "404" otherwise. As a side effect it stores
        /// the header Uuid in UuidValue.
        /// </summary>
        public string CheckForHardwareRequest(string xml)
        {
            XmlDocument xmlRequest = new XmlDocument();
            try
            {
                xmlRequest.LoadXml(xml);
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message + " Invalid chars in XML !!!", ex.Source, ex.StackTrace, LogType.ErrorLog);
                // This dialog always blames forbidden characters, whatever the parser actually
                // reported; the real message goes to the log.
                MessageBox.Show("XML nie je možné prečítať !\nObsahuje zakázane znaky (<>'\"&)", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "ERROR";
            }


            // GetElementsByTagName matches the literal qualified name, so only a document using
            // the ekasa prefix is recognised. These lookups are outside the try: a missing Header
            // or Uuid attribute throws to the caller.
            XmlNodeList matches = xmlRequest.GetElementsByTagName("ekasa:Header");
            UuidValue = matches.Item(0).Attributes["Uuid"].Value;

            //Check if the xml is hardware request
            matches = xmlRequest.GetElementsByTagName("ekasa:Command");
            if (matches.Item(0) != null)
                return matches.Item(0).InnerText;
            return "404";
        }
        /// <summary>
        /// Downloads the XML at url and blocks on the result, then copies the Version, Date,
        /// ChangeLog, Required and Available children of the root into the keys version, date,
        /// changelog, required and available. On any failure it logs, shows the error and returns
        /// the entries collected so far, possibly none.
        /// </summary>
        public static Dictionary<string, string> GetUpdateInfo(string url)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            try
            {
                XElement xmlDoc;
                using (var client = new HttpClient())
                    xmlDoc = XElement.Parse(client.GetStringAsync(url).Result);

                XName name = "Version";
                XElement version = xmlDoc.Element(name);
                data.Add("version", version.Value);

                name = "Date";
                XElement date = xmlDoc.Element(name);
                data.Add("date", date.Value);

                name = "ChangeLog";
                XElement changeLog = xmlDoc.Element(name);
                data.Add("changelog", changeLog.Value);

                name = "Required";
                XElement required = xmlDoc.Element(name);
                data.Add("required", required.Value);

                name = "Available";
                XElement available = xmlDoc.Element(name);
                data.Add("available", available.Value);
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return data;
        }
        /// <summary>
        /// Lays out a fixed-width text report for a period: company identity from the driver, the
        /// period bounds, turnover by payment type, deposits, withdrawals, invoices, rounding, cash
        /// in the drawer and a VAT table, ending in an enlarged total. The param dictionary must
        /// hold every key read below or a KeyNotFoundException escapes, as nothing here is caught.
        /// N2 formatting follows the current culture.
        /// </summary>
        public static string BuildOverviewReceipt(string type, string firstDate, string lastDate, Dictionary<string, double> param, bool useCodes = true)
        {
            //Escape chars, escape codes
            SQLDriver sql = new SQLDriver();
            string lineLength = sql.Get("LineLength")[0];
            PrireTiaDriver driver = new PrireTiaDriver();
            // The driver is initialised to fetch identity data; ChduDriver.StopDevice is called
            // once the buffer is built.
            driver.Init(true, false);
            PrireTia.WebClient.IdentityData data = driver.EKasaDriver.GetIdentityData();
            string escapeChars = "\x1b\x74\x12";
            string initPrinter = "\x1b\x40";
            string paperFeed = "\n\n\n\n\n\n\n\n";
            string cutPaper = "\x1b" + "\x69";
            string boldON = "\x1b" + "E" + "\x1";
            string boldOFF = "\x1b" + "E" + "\x0";
            string dwidthON = "\x1D" + "B" + "\x1";
            string dwidthOFF = "\x1D" + "B" + "\x0";
            string dwidth2ON = "\x1B" + "!" + "\x10";
            string dwidth2OFF = "\x1B" + "!" + "\x0";
            // With useCodes false every control sequence becomes empty, leaving plain text with no
            // feed or cut.
            if (!useCodes)
            {
                escapeChars = String.Empty;
                initPrinter = String.Empty;
                paperFeed = String.Empty;
                cutPaper = String.Empty;
                boldON = String.Empty;
                boldOFF = String.Empty;
                dwidthON = String.Empty;
                dwidthOFF = String.Empty;
                dwidth2ON = String.Empty;
                dwidth2OFF = String.Empty;
            }


            // Only the exact setting text "false" removes the dwidth pair; the dwidth2 pair stays
            // either way.
            if (sql.Get("UseReverse")[1].Equals("false"))
            {
                dwidthON = String.Empty;
                dwidthOFF = String.Empty;
            }

            // The separator is 48 dashes unless LineLength is exactly "42" or "32", in which case
            // it has that many dashes, matching those three widths.
            string cutPrint = GetCenteredLine("------------------------------------------------");
            switch (lineLength)
            {
                case "42":
                    cutPrint = GetCenteredLine("------------------------------------------");
                    break;
                case "32":
                    cutPrint = GetCenteredLine("--------------------------------");
                    break;
                default:
                    break;
            }

            // The turnover, right-aligned by GetPrintSum, is printed between the bold and width
            // codes near the end of the report.
            string printSum = GetPrintSum(param["obrat"].ToString("N2"));

            // Each VAT row's last column is base plus tax: taxbasereduced 100 with
            // reducedvatamount 10 prints 110.00. The 0% row prints taxfreeamount as both base and
            // turnover with 0.00 tax. The drawer line calls GetCashInDrawer with lastDate, which
            // queries the database again.
            string printBuffer =
                escapeChars +
                boldON +
                GetCenteredLine(data.getCorporateBodyFullName()) + boldOFF + '\n' +
                GetCenteredLine(data.getStreetName() + " " + data.getBuildingNumber()) + '\n' +
                GetCenteredLine(data.getPostalCode() + " " + data.getMunicipality()) + '\n' +
                "" + '\n' +
                boldON + GetCenteredLine(type) + boldOFF + '\n' +
                "" + '\n' +
                GetLine("KP", data.getCashRegisterCode()) + '\n' +
                GetLine("IČO", data.getIco()) + '\n' +
                GetLine("DIČ", data.getDic()) + '\n' +
                GetLine("IČ DPH ", data.getIcDph()) + '\n' +
                cutPrint + '\n' +
                
                GetLine("Od", firstDate) + '\n' +
                GetLine("Do", lastDate) + '\n' +
                cutPrint + '\n' +
                GetLine("Tržba CELKOM", param["obrat"].ToString("N2") + " EUR") + '\n' +
                GetLine(" -V hotovosti", param["paycash"].ToString("N2") + " EUR") + '\n' +
                GetLine(" -Kartou", param["paycard"].ToString("N2") + " EUR") + '\n' +
                GetLine(" -Stravenkami", param["paystr"].ToString("N2") + " EUR") + '\n' +
                cutPrint + '\n' +
                GetLine("Vklady", param["vklady"].ToString("N2") + " EUR") + '\n' +
                GetLine("Vybery", param["vybery"].ToString("N2") + " EUR") + '\n' +
                GetLine("Úhrady faktúr", param["invoices"].ToString("N2") + " EUR") + '\n' +
                GetLine(" -V hotovosti", param["paycashinvoice"].ToString("N2") + " EUR") + '\n' +
                GetLine(" -Kartou", param["paycardinvoice"].ToString("N2") + " EUR") + '\n' +
                GetLine("Zaokruhlenie", param["rounding"].ToString("N2") + " EUR") + '\n' +
                cutPrint + '\n' +
                GetLine("V zásuvke", GetCashInDrawer(lastDate).ToString("N2") + " EUR") + '\n' +
                cutPrint + '\n' +
                GetFourLineTable("Sadzba", "Základ", "Daň", "Obrat") + '\n' +
                GetFourLineTable("0%", param["taxfreeamount"].ToString("N2"), "0.00", param["taxfreeamount"].ToString("N2")) + '\n' +
                GetFourLineTable("10%", param["taxbasereduced"].ToString("N2"), param["reducedvatamount"].ToString("N2"), (param["taxbasereduced"] + param["reducedvatamount"]).ToString("N2")) + '\n' +
                GetFourLineTable("20%", param["taxbasebasic"].ToString("N2"), param["basicvatamount"].ToString("N2"), (param["taxbasebasic"] + param["basicvatamount"]).ToString("N2")) + '\n' +
                cutPrint + '\n' +
                boldON + dwidthON + dwidth2ON + printSum + dwidth2OFF + dwidthOFF + boldOFF + '\n' +
                cutPrint +
                initPrinter;


            PrireTia.PrireTia.ChduDriver.StopDevice();

            // initPrinter already ends the buffer; the feed and cut sequences follow it.
            return printBuffer + paperFeed + cutPaper;
        }


        /// <summary>
        /// Computes the cash balance up to the last receipt on the day in lastDate: cash taken on
        /// PD receipts, plus VK deposits and cash paid on UF invoices, minus VY withdrawals. It
        /// covers every receipt with an id up to that one, not just that day, and counts only rows
        /// whose status is ONLINE or OFFLINE.
        /// </summary>
        public static double GetCashInDrawer(string lastDate = "")
        {
            SQLDriver sql = new SQLDriver();
            NumberFormatInfo formatProvider = new NumberFormatInfo();
            formatProvider.NumberDecimalSeparator = ".";
            formatProvider.NumberGroupSeparator = string.Empty;

            string[] dateU = lastDate.Split(' ');
            // Only the date part before the first space is used, matched as a prefix with LIKE,
            // and single quotes are doubled before being spliced into the SQL. With the default
            // empty lastDate the pattern is just '%', which selects the newest receipt overall.
            string lastReceiptid = sql.GetReceiptId("date LIKE '" + dateU[0].Replace("'", "''") + "%' ORDER BY id DESC LIMIT 1");
            string condition = "id <= " + lastReceiptid;
            // If no receipt matches that day, the limit falls back to the highest id in the
            // receipts table.
            if (String.IsNullOrEmpty(lastReceiptid))
                condition = "id <= (SELECT MAX(id) FROM receipts)";

            // The query runs outside the try, so a database error here reaches the caller instead
            // of the error dialog.
            string[,] receiptArr = sql.GetReceiptsByDate(condition);
            double totalDay = 0;
            double totalRounding = 0;
            double totalVyber = 0;
            double totalVklad = 0;
            double totalPaycash = 0;
            double totalInvoicePaycash = 0;

            try
            {
                for (int i = 0; i < receiptArr.GetLength(0); i++)
                {
                    // Columns used: 2 receipt amount, 6 status, 8 cash paid, 9 rounding, 10
                    // receipt type. Empty cash or rounding counts as 0, while an amount that does
                    // not parse throws and the method returns 0.
                    if (receiptArr[i, 6].Equals("ONLINE") || receiptArr[i, 6].Equals("OFFLINE"))
                    {
                        if (receiptArr[i, 10].Equals("UF"))
                        {
                            totalInvoicePaycash += receiptArr[i, 8] == string.Empty ? 0 : double.Parse(receiptArr[i, 8], formatProvider);
                        }
                        if (receiptArr[i, 10].Equals("VY"))
                        {
                            totalVyber += double.Parse(receiptArr[i, 2], formatProvider);
                        }
                        if (receiptArr[i, 10].Equals("VK"))
                        {
                            totalVklad += double.Parse(receiptArr[i, 2], formatProvider);
                        }
                        if (receiptArr[i, 10].Equals("PD"))
                        {
                            double receiptAmount = double.Parse(receiptArr[i, 2], formatProvider);
                            totalDay += receiptAmount;
                            totalPaycash += receiptArr[i, 8] == string.Empty ? 0 : double.Parse(receiptArr[i, 8], formatProvider);
                            double rounding = receiptArr[i, 9] == string.Empty ? 0 : double.Parse(receiptArr[i, 9], formatProvider);
                            totalRounding += rounding;
                            // When rounding exceeds a positive receipt amount, the excess is taken
                            // off the cash: amount 0.02 with rounding 0.05 lowers the cash total
                            // by 0.03.
                            if (rounding > receiptAmount && receiptAmount > 0)
                            {
                                totalPaycash -= rounding - receiptAmount;
                            }
                        }
                    }
                }
                // Example: a PD receipt with 10.00 paid in cash, a 50.00 deposit, 5.00 cash on an
                // invoice and a 20.00 withdrawal give 10 + 50 + 5 - 20 = 45.00.
                return totalPaycash + totalVklad + totalInvoicePaycash - totalVyber;
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show("Chyba pri načítavaní dokladov !\n" + ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Chyba pri načítavaní dokladov !\n" + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 0;
            }
        }

        /// <summary>
        /// Pads both sides with half the spare width, rounded down, so an odd remainder leaves the
        /// line one character short: width 48 and "ABC" give 22 spaces on each side, 47 characters.
        /// Text as wide as the line or wider gets no padding. The width is read from the LineLength
        /// setting on every call.
        /// </summary>
        private static string GetCenteredLine(string text)
        {
            SQLDriver sql = new SQLDriver();
            int lineLength = int.Parse(sql.Get("LineLength")[0]);
            int length = text.Length;
            int spaceCount = (lineLength - length) / 2;
            string line = string.Empty;
            for (int i = 0; i < spaceCount; i++)
            {
                line += " ";
            }
            line += text;
            for (int i = 0; i < spaceCount; i++)
            {
                line += " ";
            }
            return line;
        }
        /// <summary>
        /// Left text, then enough spaces to push the right text to the line end: at width 32, "KP"
        /// and "12345" are separated by 25 spaces. When the two texts together reach the width they
        /// are joined with no space.
        /// </summary>
        private static string GetLine(string leftText, string rightText)
        {
            SQLDriver sql = new SQLDriver();
            int lineLength = int.Parse(sql.Get("LineLength")[0]);
            if (rightText == null)
                rightText = string.Empty;
            int spaceCount = lineLength - (leftText.Length + rightText.Length);
            string line = leftText;
            for (int i = 0; i < spaceCount; i++)
            {
                line += " ";
            }
            line += rightText;
            return line;
        }
        /// <summary>
        /// Right-aligns "SPOLU", six spaces, the sum and " EUR": sum "12.50" makes a 20-character
        /// text, so width 32 adds 12 leading spaces.
        /// </summary>
        private static string GetPrintSum(string sum)
            {
                SQLDriver sql = new SQLDriver();
                int lineLength = int.Parse(sql.Get("LineLength")[0]);
                string sumu = "SPOLU      " + sum + " EUR";
                int spaceCount = lineLength - sumu.Length;
                string line = string.Empty;
                for (int i = 0; i < spaceCount; i++)
                {
                    line += " ";
                }
                line += sumu;
                return line;
            }
        /// <summary>
        /// Splits the width into four equal columns, rounded down, padding the first three texts to
        /// the column width and leaving the fourth unpadded. At width 42 each column is 10
        /// characters; a text longer than its column pushes the following columns right.
        /// </summary>
        private static string GetFourLineTable(string text1, string text2, string text3, string text4)
        {
            SQLDriver sql = new SQLDriver();
            int lineLength = int.Parse(sql.Get("LineLength")[0]);
            int length = lineLength / 4;
            int text1SpaceCount = length - text1.Length;
            int text2SpaceCount = length - text2.Length;
            int text3SpaceCount = length - text3.Length;
            string line = text1;
            for (int i = 0; i < text1SpaceCount; i++)
            {
                line += " ";
            }
            line += text2;
            for (int i = 0; i < text2SpaceCount; i++)
            {
                line += " ";
            }
            line += text3;
            for (int i = 0; i < text3SpaceCount; i++)
            {
                line += " ";
            }
            line += text4;
            return line;
        }
        /// <summary>
        /// Local time; K appends the local UTC offset, such as +01:00, because DateTime.Now has
        /// local kind.
        /// </summary>
        private string getDate()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK");
        }

        /// <summary>
        /// Get xml data from file as string - path
        /// </summary>
        /// <param name="filePath"></param>
        public static string GetXmlDataFromFile(string filePath, bool deleteFile = false)
        {
            try
            {
                // A missing file and any exception both return the same FILE NOT FOUND result
                // text, so callers cannot tell them apart by the return value.
                if (File.Exists(filePath))
                {
                    // Spins with no delay until FileWatcher.IsFileLocked reports the file free;
                    // while the file stays locked the call does not return.
                    while (FileWatcher.IsFileLocked(new FileInfo(filePath)))
                    {
                    }
                    string ret = File.ReadAllText(filePath, Encoding.UTF8);
                    // With deleteFile the file is removed only after its whole text has been read.
                    if (deleteFile)
                        File.Delete(filePath);
                    return ret;
                }
                else
                {
                    return "<result>FILE NOT FOUND</result>";
                }
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return "<result>FILE NOT FOUND</result>";
            }
        }

        /// <summary>
        /// Write string text to file - path
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="text"></param>
        public static bool PutXmlDataToFile(string filePath, string text)
        {
            try
            {
                // File.Create creates or truncates the file and is closed at once; WriteAllText
                // then writes the text as UTF-8 with a byte-order mark. Returns false after
                // logging and showing any error.
                File.Create(filePath).Close();
                File.WriteAllText(filePath, text, Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
        }

        public bool VoucherPayment()
        {
            // True when any item row has type VP; with an empty table it is false. BuildXML uses
            // it to hide the pay attributes when a payment is negative.
            for (int i = 0; i < items.GetLength(0); i++)
            {
                if (items[i, 1].Equals("VP"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Create new receipt import xml handle from pohoda - return string
        /// </summary>
        /// <returns></returns>
        public string CreateVydajka()
        {
            // Builds an issue-slip dataPack from the items table left by ReadXML, one line per row
            // of any type. This call pauses the thread for one second before the document is
            // built.
            GetUniqueNumberAsPerDate(DateTime.Now);
            SQLDriver sql = new SQLDriver();
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = xmldoc.DocumentElement;
            xmldoc.InsertBefore(dec, root);

            try
            {
                string dataNS = "http://www.stormware.cz/schema/version_2/data.xsd";
                string issueDocNS = "http://www.stormware.cz/schema/version_2/vydejka.xsd";
                string typeNS = "http://www.stormware.cz/schema/version_2/type.xsd";

                //Create root element dataPack
                XmlElement dataPack = xmldoc.CreateElement("dat", "dataPack", dataNS);
                XmlAttribute attr = xmldoc.CreateAttribute("id");
                // The request's ReceiptNumber identifies both the dataPack and its single
                // dataPackItem; an empty number gives empty ids.
                attr.Value = ReceiptNumberValue;
                dataPack.Attributes.Append(attr);
                XmlAttribute attrIco = xmldoc.CreateAttribute("ico");
                // The ico comes from element 0 of the PohodaIco setting.
                attrIco.Value = sql.Get("PohodaIco")[0];
                dataPack.Attributes.Append(attrIco);
                XmlAttribute attrApp = xmldoc.CreateAttribute("application");
                attrApp.Value = "EvleVex";
                dataPack.Attributes.Append(attrApp);
                XmlAttribute attrVersion = xmldoc.CreateAttribute("version");
                attrVersion.Value = "2.0";
                dataPack.Attributes.Append(attrVersion);
                XmlAttribute attrNote = xmldoc.CreateAttribute("note");
                attrNote.Value = "import vydajky";
                dataPack.Attributes.Append(attrNote);
                XmlAttribute attrDat = xmldoc.CreateAttribute("xmlns:dat");
                attrDat.Value = dataNS;
                dataPack.Attributes.Append(attrDat);
                XmlAttribute attrVyd = xmldoc.CreateAttribute("xmlns:vyd");
                attrVyd.Value = issueDocNS;
                dataPack.Attributes.Append(attrVyd);
                XmlAttribute attrTyp = xmldoc.CreateAttribute("xmlns:typ");
                attrTyp.Value = typeNS;
                dataPack.Attributes.Append(attrTyp);
                xmldoc.AppendChild(dataPack);

                //Create dataPackItem element
                XmlElement pItem = xmldoc.CreateElement("dat", "dataPackItem", dataNS);
                XmlAttribute pItemAttrId = xmldoc.CreateAttribute("id");
                pItemAttrId.Value = ReceiptNumberValue;
                pItem.Attributes.Append(pItemAttrId);
                XmlAttribute pItemAttrVer = xmldoc.CreateAttribute("version");
                pItemAttrVer.Value = "2.0";
                pItem.Attributes.Append(pItemAttrVer);
                dataPack.AppendChild(pItem);


                //Create vydejka element
                XmlElement vydejka = xmldoc.CreateElement("vyd", "vydejka", issueDocNS);
                XmlAttribute vydejkaAttr = xmldoc.CreateAttribute("version");
                vydejkaAttr.Value = "2.0";
                vydejka.Attributes.Append(vydejkaAttr);
                pItem.AppendChild(vydejka);

                XmlElement vydejkaHeader = xmldoc.CreateElement("vyd", "vydejkaHeader", issueDocNS);
                vydejka.AppendChild(vydejkaHeader);

                XmlElement vyhDate = xmldoc.CreateElement("vyd", "date", issueDocNS);
                // The header date is today's local date in yyyy-MM-dd form.
                vyhDate.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
                vydejkaHeader.AppendChild(vyhDate);

                XmlElement vyhText = xmldoc.CreateElement("vyd", "text", issueDocNS);
                vyhText.InnerText = "Vydajka z ekasy";
                vydejkaHeader.AppendChild(vyhText);

                //Create vydejkaDetail element
                XmlElement vydejkaDetail = xmldoc.CreateElement("vyd", "vydejkaDetail", issueDocNS);
                vydejka.AppendChild(vydejkaDetail);

                for (int i = 0; i < items.GetLength(0); i++)
                {
                    XmlElement vyItem = xmldoc.CreateElement("vyd", "vydejkaItem", issueDocNS);
                    vydejkaDetail.AppendChild(vyItem);

                    //Create quantity element
                    XmlElement quantityItem = xmldoc.CreateElement("vyd", "quantity", issueDocNS);
                    // Quantity is the text after ReadXML dropped its last character.
                    quantityItem.InnerText = items[i, 2];
                    vyItem.AppendChild(quantityItem);

                    //Create payVAT element
                    XmlElement payVAT = xmldoc.CreateElement("vyd", "payVAT", issueDocNS);
                    payVAT.InnerText = items[i, 10];
                    vyItem.AppendChild(payVAT);

                    //Create rateVAT element
                    XmlElement rateVAT = xmldoc.CreateElement("vyd", "rateVAT", issueDocNS);

                    // Maps the whole-number rate from ReadXML: "10" to low, "20" to high, and any
                    // other rate, including "0", to none.
                    string rateText = "none";
                    switch (items[i, 3])
                    {
                        case "10":
                            rateText = "low";
                            break;
                        case "20":
                            rateText = "high";
                            break;
                        default:
                            break;
                    }
                    rateVAT.InnerText = rateText;
                    vyItem.AppendChild(rateVAT);

                    //Create homeCurrency element
                    XmlElement homeCurrency = xmldoc.CreateElement("vyd", "homeCurrency", issueDocNS);
                    vyItem.AppendChild(homeCurrency);

                    //Create unitPrice element
                    XmlElement unitPrice = xmldoc.CreateElement("typ", "unitPrice", typeNS);
                    // The unit price is the request's UnitPrice text, placed in the typ namespace
                    // inside homeCurrency.
                    unitPrice.InnerText = items[i, 4];
                    homeCurrency.AppendChild(unitPrice);

                    //stockItem
                    XmlElement stockItem = xmldoc.CreateElement("vyd", "stockItem", issueDocNS);
                    vyItem.AppendChild(stockItem);

                    //Create storage element
                    XmlElement storage = xmldoc.CreateElement("typ", "store", typeNS);
                    stockItem.AppendChild(storage);

                    XmlElement ids = xmldoc.CreateElement("typ", "ids", typeNS);
                    // Every line gets the same store id from the request's StoreId and its own EAN
                    // from the item Code; items without Code get an empty EAN.
                    ids.InnerText = StoreID;
                    storage.AppendChild(ids);

                    //Create stockItem element
                    XmlElement stockItemDep = xmldoc.CreateElement("typ", "stockItem", typeNS);
                    stockItem.AppendChild(stockItemDep);

                    XmlElement ean = xmldoc.CreateElement("typ", "EAN", typeNS);
                    ean.InnerText = items[i, 9];
                    stockItemDep.AppendChild(ean);
                }

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xw.Formatting = Formatting.Indented;
                xmldoc.WriteTo(xw);
                // Returns the indented text; on failure the catch returns an empty string after
                // logging.
                return sw.ToString();
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Create StockRequest xml for pohoda
        /// </summary>
        /// <param name="storeid"></param>
        /// <returns></returns>
        public static string RequestStoreExport(string storeid)
        {
            SQLDriver sql = new SQLDriver();
            try
            {
                // The id is the count of whole seconds since a fixed UTC epoch, written as "STO"
                // plus the number on the dataPack and "sto" plus the number on its item. The
                // one-second pause inside GetUniqueNumberAsPerDate makes back-to-back calls on one
                // thread produce different ids.
                string id = GetUniqueNumberAsPerDate(DateTime.Now).ToString();

                //Create final xml document
                XmlDocument xmldoc = new XmlDocument();
                XmlDeclaration dec = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = xmldoc.DocumentElement;
                xmldoc.InsertBefore(dec, root);

                //Declare variables
                string dataNS = "http://www.stormware.cz/schema/version_2/data.xsd";
                string stockNS = "http://www.stormware.cz/schema/version_2/stock.xsd";
                string typeNS = "http://www.stormware.cz/schema/version_2/type.xsd";
                string filterNS = "http://www.stormware.cz/schema/version_2/filter.xsd";
                string lstockNS = "http://www.stormware.cz/schema/version_2/list_stock.xsd";

                //Create dataPack DOM and attr
                XmlElement dataPack = xmldoc.CreateElement("dat", "dataPack", dataNS);
                XmlAttribute attrDPID = xmldoc.CreateAttribute("id");
                attrDPID.Value = "STO" + id;
                dataPack.Attributes.Append(attrDPID);
                XmlAttribute attrIco = xmldoc.CreateAttribute("ico");
                attrIco.Value = sql.Get("PohodaIco")[0];
                dataPack.Attributes.Append(attrIco);
                XmlAttribute attrApp = xmldoc.CreateAttribute("application");
                attrApp.Value = "EvleVex";
                dataPack.Attributes.Append(attrApp);
                XmlAttribute attrVersion = xmldoc.CreateAttribute("version");
                attrVersion.Value = "2.0";
                dataPack.Attributes.Append(attrVersion);
                XmlAttribute attrNote = xmldoc.CreateAttribute("note");
                attrNote.Value = "export zásob";
                dataPack.Attributes.Append(attrNote);
                XmlAttribute attrDat = xmldoc.CreateAttribute("xmlns:dat");
                attrDat.Value = dataNS;
                dataPack.Attributes.Append(attrDat);
                XmlAttribute attrStk = xmldoc.CreateAttribute("xmlns:stk");
                attrStk.Value = stockNS;
                dataPack.Attributes.Append(attrStk);
                XmlAttribute attrTyp = xmldoc.CreateAttribute("xmlns:typ");
                attrTyp.Value = typeNS;
                dataPack.Attributes.Append(attrTyp);
                XmlAttribute attrFtr = xmldoc.CreateAttribute("xmlns:ftr");
                attrFtr.Value = filterNS;
                dataPack.Attributes.Append(attrFtr);
                XmlAttribute attrLStk = xmldoc.CreateAttribute("xmlns:lStk");
                attrLStk.Value = lstockNS;
                dataPack.Attributes.Append(attrLStk);
                xmldoc.AppendChild(dataPack);

                //Create dataPackItem DOM and attr
                XmlElement dapItem = xmldoc.CreateElement("dat", "dataPackItem", dataNS);
                XmlAttribute ipItemAttrId = xmldoc.CreateAttribute("id");
                ipItemAttrId.Value = "sto" + id;
                dapItem.Attributes.Append(ipItemAttrId);
                XmlAttribute ipItemAttrVer = xmldoc.CreateAttribute("version");
                ipItemAttrVer.Value = "2.0";
                dapItem.Attributes.Append(ipItemAttrVer);
                dataPack.AppendChild(dapItem);

                //Create listStockRequest DOM and attr
                XmlElement stkDOM = xmldoc.CreateElement("lStk", "listStockRequest", lstockNS);
                XmlAttribute versionDOM = xmldoc.CreateAttribute("version");
                versionDOM.Value = "2.0";
                stkDOM.Attributes.Append(versionDOM);
                XmlAttribute srvDOM = xmldoc.CreateAttribute("stockVersion");
                srvDOM.Value = "2.0";
                stkDOM.Attributes.Append(srvDOM);
                dapItem.AppendChild(stkDOM);

                //Create requestStock DOM
                XmlElement rsDOM = xmldoc.CreateElement("lStk", "requestStock", lstockNS);
                stkDOM.AppendChild(rsDOM);

                //Create filter DOM
                XmlElement ftrDOM = xmldoc.CreateElement("ftr", "filter", filterNS);
                rsDOM.AppendChild(ftrDOM);

                //Create store DOM
                XmlElement stoDOM = xmldoc.CreateElement("ftr", "store", filterNS);
                ftrDOM.AppendChild(stoDOM);

                //Create ID DOM
                XmlElement idDOM = xmldoc.CreateElement("typ", "id", typeNS);
                // Asks for the stock list filtered to this store id, placed in the typ namespace
                // inside the filter's store element.
                idDOM.InnerText = storeid;
                stoDOM.AppendChild(idDOM);

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                xw.Formatting = Formatting.Indented;
                xmldoc.WriteTo(xw);
                return sw.ToString();
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// List of stock entries that assigns category ids as they are added. Add hides rather than
        /// overrides List.Add, so the assignment runs only when called through a CategoryList-typed
        /// reference, as ReadStoreExport does.
        /// </summary>
        class CategoryList : List<StoreExportData>
        {
            public new void Add(StoreExportData data)
            {
                // Only entries with CategoryID -1 get an id: a known category name reuses the id
                // already recorded, a new name gets one more than the highest known id. Example:
                // in an empty list the map holds only "" with 1, so the first new category gets 2,
                // and a later -1 entry with the same name also gets 2.
                if (data.CategoryID == -1)
                {
                    Dictionary<string, int> categories = GetCategories();
                    if (categories.ContainsKey(data.Category))
                    {
                        data.CategoryID = categories[data.Category];
                    }
                    else
                    {
                        int id = categories.Values.Max() + 1;
                        data.CategoryID = id;
                        categories.Add(data.Category, id);
                    }
                }
                base.Add(data);
            }

            public Dictionary<string, int> GetCategories()
            {
                // Starts from the empty name mapped to 1, then records the first id seen for each
                // category name in list order; later entries with the same name but another id do
                // not change the map. A null category name would make ContainsKey throw.
                Dictionary<string, int> data = new Dictionary<string, int>() { { "", 1 } };
                foreach (StoreExportData item in this)
                {
                    if (!data.ContainsKey(item.Category))
                        data.Add(item.Category, item.CategoryID);
                }
                return data;
            }
        }

        /// <summary>
        /// Loads the response file at Program.terminalResponsePath and returns the root's state and
        /// note attributes in that order. Nothing is caught: a missing file or attribute throws to
        /// the caller.
        /// </summary>
        public static string[] ReadPohodaImportResponse()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Program.terminalResponsePath);
            XmlElement root = doc.DocumentElement;
            return new string[] { root.Attributes["state"].Value, root.Attributes["note"].Value };
        }

        /// <summary>
        /// Read store export data into xml class
        /// </summary>
        /// <returns></returns>
        public static StoreDataRoot ReadStoreExport()
        {
            // Reads each stock element of a list-stock response into a StoreExportData with one
            // price entry, then lets CategoryList assign ids to entries without one. The XPath
            // uses the registered namespaces, but the switch below compares node names with the
            // literal stk prefix, so fields are found only when the file uses that prefix.
            CategoryList categories = new CategoryList();
            StoreDataRoot xmlOut = new StoreDataRoot();

            XmlDocument doc = new XmlDocument();
            doc.Load(Program.terminalResponsePath);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

            nsmgr.AddNamespace("rsp", "http://www.stormware.cz/schema/version_2/response.xsd");
            nsmgr.AddNamespace("lStk", "http://www.stormware.cz/schema/version_2/list_stock.xsd");
            nsmgr.AddNamespace("stk", "http://www.stormware.cz/schema/version_2/stock.xsd");
            XmlNodeList items = doc.DocumentElement.SelectNodes("descendant::rsp:responsePackItem/lStk:listStock/lStk:stock", nsmgr);
            foreach (XmlNode item in items)
            {
                StoreExportData data = new StoreExportData();
                List<StoreExportDataPrices> prices = new List<StoreExportDataPrices>();
                StoreExportDataPrices price = new StoreExportDataPrices();
                // Fields come from the children of the first child of each stock element.
                foreach (XmlNode node in item.FirstChild.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "stk:EAN": // 1st
                            // Only the first non-empty EAN is kept; later EAN nodes are ignored.
                            if (!string.IsNullOrEmpty(data.ItemNo))
                                break;
                            data.ItemNo = node.InnerText;
                            break;
                        case "stk:name":
                            data.Name = node.InnerText;
                            break;
                        case "stk:unit":
                            data.Unit = node.InnerText;
                            break;
                        case "stk:storage":
                            // The category is the storage text after its first slash, so
                            // "Sklad/Napoje" gives "Napoje" and "A/B/C" gives "B/C"; without a
                            // slash it is empty. The id comes from the storage's first child.
                            string storageText = node.LastChild.InnerText;
                            if (storageText.Contains('/'))
                            {
                                data.Category = storageText.Substring(storageText.IndexOf('/') + 1);
                            }
                            else
                            {
                                data.Category = string.Empty;
                            }

                            // An id too large for int raises OverflowException, which the filter
                            // below does not catch, so it ends the whole read.
                            try
                            {
                                // An empty or non-numeric id maps to -1.
                                data.CategoryID = int.Parse(node.FirstChild.InnerText);
                            }
                            catch (Exception e) when (e is ArgumentNullException || e is FormatException)
                            {
                                data.CategoryID = -1;
                            }
                            break;
                        case "stk:sellingRateVAT":
                            // high maps to 20 and low to 10; any other text leaves the price's
                            // VatRate at its default.
                            if (node.InnerText.Equals("high"))
                            {
                                price.VatRate = 20;
                            }
                            else if (node.InnerText.Equals("low"))
                            {
                                price.VatRate = 10;
                            }

                            break;
                        case "stk:sellingPrice":
                            price.SalePriceWithVat = node.InnerText;
                            break;
                    }
                }
                prices.Add(price);
                data.Prices = prices.ToArray();
                // Added through the CategoryList variable, so the hiding Add assigns category ids.
                categories.Add(data);
            }

            xmlOut.root = categories.ToArray();
            return xmlOut;
        }

        /// <summary>
        /// Generate pohoda ini file
        /// </summary>
        public static string GeneratePohodaIni()
        {

            // Writes an INI file with an [XML] section naming the request file and the database
            // from the PohodaDbName setting, with check_duplicity 1 and format_output 0, creating
            // its directory and file when missing, and returns its path.
            SQLDriver sql = new SQLDriver();
            string dbName = sql.Get("PohodaDbName")[0];
            string fileBuilder = @"[XML]
                input_xml = " + Program.terminalRequestPath + @"
                database = " + dbName + @"
                check_duplicity = 1
                format_output = 0";

            // The verbatim string carries the source indentation; trimming each line removes it so
            // every key starts at column zero, and the lines are rejoined with bare newlines.
            fileBuilder = string.Join("\n", fileBuilder.Split('\n').Select(s => s.Trim()));
            if (!Directory.Exists(Program.pohodaIniDir))
            {
                Directory.CreateDirectory(Program.pohodaIniDir);
            }
            if (!File.Exists(Program.pohodaIniFile))
            {
                File.Create(Program.pohodaIniFile).Close();
            }
            // WriteAllText replaces any earlier content, so the file always holds exactly this
            // section.
            File.WriteAllText(Program.pohodaIniFile, fileBuilder);
            return Program.pohodaIniFile;
        }

        /// <summary>
        /// Pauses the calling thread for one second, then returns the whole seconds elapsed since a
        /// fixed UTC epoch; the cast to long drops the fraction.
        /// </summary>
        public static long GetUniqueNumberAsPerDate(DateTime date)
        {
            //Sleep the thread for 1s
            Thread.Sleep(1000);
            return (long)(DateTime.UtcNow - new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
