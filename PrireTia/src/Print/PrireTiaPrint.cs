/*
 * Turns a receipt DataMessage into HTML using the loaded print definitions. LoadDefintions must
 * run first, because every GenerateHTML path reads Definitions.Settings. The message-based
 * overload picks a definition by receipt type and payer status, and the path-based overload parses
 * a file on demand. Both end in the PrintDefinition overload. That overload sets the header text,
 * renders the header, item and footer sections in order, and can wrap them in a full HTML document
 * styled from the settings.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using PrireTia.WebClient;

namespace PrireTia.Print
{
    public class PrireTiaPrint
    {
        /// <summary>
        /// Filled by LoadDefintions. Its Settings object is shared by all renders and is modified
        /// when an ND receipt is rendered.
        /// </summary>
        public PrintDefinitions Definitions;

        public PrireTiaPrint()
        {
        }   

        /// <summary>
        /// Replaces any earlier definitions. It throws if the directory holds duplicate types or
        /// lacks print_settings.xml.
        /// </summary>
        public void LoadDefintions(string path)
        {
            Definitions = new PrintDefinitions();
            Definitions.LoadFromDirectory(path);
        }

        public string GenerateHTML(string definitonPath, PrintSettings printSettings, DataMessage dataMessage, IdentityData id, bool kopia, bool fullHTML)
        {            
            // The file is read and parsed on every call and is never added to Definitions.
            PrintDefinition pd = new PrintDefinition(definitonPath, File.ReadAllText(definitonPath));
            return GenerateHTML(pd, printSettings, dataMessage, id, kopia, fullHTML);
        }

        //generovanie html na doklade
        public string GenerateHTML(DataMessage dataMessage, PrintSettings printSettings, IdentityData id, bool kopia, bool fullHTML)
        {
            // Tries '<receiptType>_NEPLATCA' or '<receiptType>_PLATCA' depending on the identity,
            // then the bare receipt type. For example, PD for a payer looks up PD_PLATCA, then PD,
            // and throws code 2001 if neither exists.
            string pdType = string.Empty;
            if (id.JeNeplatca)
                pdType = dataMessage.receiptType + "_NEPLATCA";
            else
                pdType = dataMessage.receiptType + "_PLATCA";

            if (!Definitions.ContainsKey(pdType))
            {
                if(!Definitions.ContainsKey(dataMessage.receiptType))
                    throw new PrireTiaException(2001, "Neexistuje tlačová definícia " + pdType + " ani alternatívna " + dataMessage.receiptType);

                pdType = dataMessage.receiptType;
            }

            PrintDefinition pd = Definitions[pdType];
            return GenerateHTML(pd, printSettings, dataMessage, id, kopia, fullHTML);
        }
        
        /// <summary>
        /// Closes the tags opened by GenerateHTMLHeader, and is used only when fullHTML is set.
        /// </summary>
        internal void GenerateHTMLFooter(StringBuilder sb)
        {
            sb.Append("</body></html>");   
        }

        /// <summary>
        /// The body width comes from the definition or, if that is empty, from the settings. The
        /// text is monospace and pre-formatted. One CSS rule is written per NodeDefs entry that has
        /// an HtmlStyle, with the entry key as the selector.
        /// </summary>
        internal void GenerateHTMLHeader(StringBuilder sb, PrintDefinition pd, PrintSettings printSettings)
        {
            string width = pd.Width;

            if (string.IsNullOrEmpty(width))
                width = printSettings.Width;

            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\"/>");
            sb.AppendLine("<meta charset=\"utf-8\"/>");
            sb.AppendLine("<style>");
            sb.AppendLine(" body { width:" + width + ";font-family:Courier;white-space: pre;}");
            foreach (var node in printSettings.NodeDefs)
            {
                if (!string.IsNullOrEmpty(node.Value.HtmlStyle))
                {
                    sb.Append(" ");
                    sb.AppendLine(node.Key + "{" + node.Value.HtmlStyle + "}");
                }
            }
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");   
        }


        public string GenerateHTML(PrintDefinition pd, PrintSettings printSettings, DataMessage dataMessage, IdentityData id, bool kopia, bool fullHTML)
        {
            StringBuilder sb = new StringBuilder();

            // Suffix appended to most header texts when a copy is printed.
            string kopiaStr = kopia ? " - KÓPIA" : "";

            string width = pd.Width;
            if (string.IsNullOrEmpty(width))
                width = printSettings.Width;

            if (fullHTML)
            {
                GenerateHTMLHeader(sb, pd, printSettings);    
            }

            sb.AppendLine("<div style=\"width:"+width+ "\">");

            bool neplatnyDoklad = false;
            
            //nastavenie hlavicky
            string headerText = string.Empty;
            // A missing receiptId marks an offline receipt for every type except ND. A PD receipt
            // gets a header only when printed as a copy or when blank is set. Types not listed
            // here get an empty header.
            if (string.IsNullOrEmpty(dataMessage.receiptId)&& dataMessage.receiptType!="ND")
            {
                headerText = "OFF-LINE DOKLAD";
            }
            else
            {
                if ("PD".Equals(dataMessage.receiptType))
                {
                    if (kopia || dataMessage.blank)
                        headerText = "POKLADNIČNÝ DOKLAD" + kopiaStr;
                }
                else if ("ND".Equals(dataMessage.receiptType))
                {
                    headerText = "NEPLATNÝ DOKLAD" + kopiaStr;
                    neplatnyDoklad = true;
                }
                else if ("VK".Equals(dataMessage.receiptType))
                {
                    headerText = "VKLAD" + kopiaStr;
                }
                else if ("VY".Equals(dataMessage.receiptType))
                {
                    headerText = "VÝBER" + kopiaStr;
                }
                else if ("UF".Equals(dataMessage.receiptType))
                {
                    headerText = "ÚHRADA FAKTURY" + kopiaStr;
                }

            }

            // Written into the caller's message, so the HEADERTEXT value stays on dataMessage
            // after the call. The header's required keys include HEADERTEXT.
            dataMessage.PrintParams["HEADERTEXT"] = headerText;


            //nastavenie stopky
            if (neplatnyDoklad)
            {
                // Centers the 17-character marker in the line: with LineLength 40, hodnota is 11,
                // the left pad brings it to 28 and the right pad to 40.
                int hodnota = (Definitions.Settings.LineLength - 17) / 2;
                Definitions.Settings.NeplatnyDokladText = " NEPLATNÝ DOKLAD ".PadLeft(hodnota + 17, '-').PadRight(Definitions.Settings.LineLength, '-');
            }

            // Sections render in a fixed order. Header and Footer must exist, while the Before and
            // After sections are optional. Non-item sections get a null receipt item, and all
            // sections receive Definitions.Settings; the printSettings argument only sets width
            // and styles here.
            if (pd.BeforeHeader != null)
                sb.Append(pd.BeforeHeader.GetContent(pd, dataMessage, null, id, Definitions.Settings, kopia, neplatnyDoklad));

          

            sb.Append(pd.Header.GetContent(pd, dataMessage, null, id, Definitions.Settings, kopia, neplatnyDoklad));

            if (pd.AfterHeader!=null)
                sb.Append(pd.AfterHeader.GetContent(pd, dataMessage, null, id, Definitions.Settings, kopia, neplatnyDoklad));


            string type = null;
            // Each item's definition key is printItemType, or itemType when printItemType is
            // empty. An unknown key throws ItemDefinitionNotExists, and no HTML is returned.
            for (int i =0;i!=dataMessage.items.Count;i++)
            {
                type = dataMessage.items[i].printItemType;
                if (string.IsNullOrEmpty(type))
                    type = dataMessage.items[i].itemType;

                if(!pd.Items.ContainsKey(type))
                    throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.ItemDefinitionNotExists, "Neexistuje tlačová definícia riadku typu "+type);

                sb.Append(pd.Items[type].GetContent(pd, dataMessage, dataMessage.items[i], id, Definitions.Settings, kopia, neplatnyDoklad));

                if (neplatnyDoklad)
                {
                    // For ND receipts, the marker line follows every third item, after indexes 2,
                    // 5, 8 and so on; a four-item receipt therefore gets one marker.
                    if ((i) % 3==2) sb.Append(Definitions.Settings.NeplatnyDokladText + "\r\n");
                }
            }

            if (pd.BeforeFooter != null)
                sb.Append(pd.BeforeFooter.GetContent(pd, dataMessage, null, id, Definitions.Settings, kopia, neplatnyDoklad));


            sb.Append(pd.Footer.GetContent(pd, dataMessage, null, id, Definitions.Settings, kopia, neplatnyDoklad));

            if (pd.AfterFooter != null)
                sb.Append(pd.AfterFooter.GetContent(pd, dataMessage, null, id, Definitions.Settings, kopia, neplatnyDoklad));


            sb.Append("</div>");

            if (fullHTML)
            {
                GenerateHTMLFooter(sb);
            }

            return sb.ToString();

            
        }
    }
}
