/*
 * Builds a tree of template sections from XML and renders it to HTML text. The XmlTextReader
 * constructor splits an element's content into literal text and nested bobi:Section children,
 * reading until the element's own end tag. GetContent first applies the Hide rule. It then either
 * fills the section's own template, or joins its children's output. replaceVariables resolves each
 * (%KEY%) placeholder from the receipt item, the identity, the message or a few special keys, then
 * pads and HTML-encodes the value. The HideIf flags can blank a section depending on which values
 * came back empty. PrintHeader adds required-key validation and the invalid-receipt marker line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Drawing.Text;
using System.Web;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using PrireTia.WebClient;

namespace PrireTia.Print
{
    public class PrintSection
    {
        /// <summary>
        /// Set from the Hide attribute by an exact enum-name parse. GetContent returns an empty
        /// string when the matching flag on the identity or message is true.
        /// </summary>
        public PrintSectionHideMode Hide { get; set; }

        /// <summary>
        /// Template text holding placeholders. When it is non-empty, GetContent uses it and ignores
        /// innerSections.
        /// </summary>
        protected string innerContent;

        /// <summary>
        /// Set from attributes of the same names. replaceVariables uses them to blank the section
        /// based on how many placeholders resolved to a non-empty value.
        /// </summary>
        protected bool HideIfAllNull;
        /// <summary>
        /// Holds a single placeholder key. If that key resolves to null or empty, the whole section
        /// renders as an empty string.
        /// </summary>
        protected string HideIfNull = String.Empty;
        protected bool HideIfAnyNull;
        
        /// <summary>
        /// Children in document order, with literal text sections placed between nested
        /// bobi:Section sections.
        /// </summary>
        protected List<PrintSection> innerSections = new List<PrintSection>();

        /// <summary>
        /// Literal section for text that sits between or after nested sections. Its text still goes
        /// through placeholder replacement.
        /// </summary>
        public PrintSection(string def)
        {
            innerContent = def;
        }

        public PrintSection(XmlTextReader xr)
        {
            // Attributes are read first, while the reader still sits on the section's start
            // element.
            string attr = xr.GetAttribute("HideIfAllNull");
            if (attr != null)
                HideIfAllNull = Convert.ToBoolean(attr);

            HideIfNull = xr.GetAttribute("HideIfNull") ?? String.Empty;

            attr = xr.GetAttribute("HideIfAnyNull");
            if (attr != null)
                HideIfAnyNull = Convert.ToBoolean(attr);


            attr = xr.GetAttribute("Hide");
            if (attr != null)
                Hide = (PrintSectionHideMode)Enum.Parse(typeof(PrintSectionHideMode), attr);


            StringBuilder sb = new StringBuilder();

            // The depth of the section's own element. Only an end element at this depth closes the
            // section; deeper end elements belong to copied markup or children.
            int startDepth = xr.Depth;

            // ReadOuterXml already leaves the reader on the node after the copied element. The
            // next pass must therefore inspect that node instead of reading past it.
            bool doRead = true;
            while (true)
            {
                if (doRead)
                {
                    if (!xr.Read())
                        return;
                }
                else
                    doRead = true;

                
                // Text and whitespace are kept verbatim, so line breaks and spacing from the
                // definition reach the output.
                if (xr.NodeType == XmlNodeType.Text || xr.NodeType == XmlNodeType.Whitespace)
                {
                    sb.Append(xr.Value);
                }
                else if (xr.NodeType == XmlNodeType.Element)
                {
                    // Elements with the bobi prefix are instructions for this engine and are not
                    // copied to the output.
                    if (xr.Prefix == "bobi")
                    {
                        if (xr.LocalName == "Section")
                        {
                            // The text gathered so far becomes a literal sibling ahead of the
                            // nested section. The recursive constructor then consumes the nested
                            // element through its own end tag.
                            innerSections.Add(new PrintSection(sb.ToString()));
                            innerSections.Add(new PrintSection(xr));
                        }
                        sb.Length = 0;
                    }
                    else if (xr.Name == "br")
                        sb.Append("<br/>");
                   
                    else
                    {
                        // Any other element is copied whole as raw markup, with its children and
                        // any placeholders inside it.
                        sb.Append(xr.ReadOuterXml());
                        doRead = false;
                    }

                }
                else if (xr.NodeType == XmlNodeType.EndElement)
                {
                    if (xr.Depth == startDepth)
                        break;
                }

                

            }

            // Trailing text after the last nested section becomes a final literal child. With no
            // nested sections, the text becomes this section's own template.
            if (sb.Length > 0)
            {
                if (innerSections.Count > 0)
                    innerSections.Add(new PrintSection(sb.ToString()));
                else 
                    innerContent = sb.ToString();
            }

           

        }

        /// <summary>
        /// The Hide check runs before anything is evaluated. For example, Hide=Platca on a payer
        /// identity yields an empty string without touching any placeholder or child. Children
        /// receive the same arguments. neplatnyDoklad is only passed down here; PrintHeader is what
        /// acts on it.
        /// </summary>
        public virtual string GetContent(PrintDefinition pd, DataMessage dataMessage, ReceiptItem receiptItem, IdentityData identityData, PrintSettings printSettings, bool kopia, bool neplatnyDoklad)
        {
            switch (Hide)
            {
                case PrintSectionHideMode.None: break;
                case PrintSectionHideMode.Mobilna: { if (identityData.JeMobilna) return String.Empty; break; }
                case PrintSectionHideMode.Stacionarna: { if (identityData.JeStacionarna) return String.Empty; break; }
                case PrintSectionHideMode.Platca: { if (identityData.JePlatca) return String.Empty; break; }
                case PrintSectionHideMode.Neplatca: { if (identityData.JeNeplatca) return String.Empty; break; }
                case PrintSectionHideMode.JeParagon: { if (dataMessage.JeParagon) return String.Empty; break; }
                case PrintSectionHideMode.NieJeParagon: { if (dataMessage.NieJeParagon) return String.Empty; break; }
            }

            if (!string.IsNullOrEmpty(innerContent))
            {
                return replaceVariables(innerContent, pd, dataMessage, receiptItem, identityData, printSettings, kopia);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                foreach (PrintSection section in innerSections)
                {
                    sb.Append(section.GetContent(pd, dataMessage, receiptItem, identityData, printSettings, kopia, neplatnyDoklad));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Replaces placeholders left to right. Each has the form (%KEY%) or (%KEY#P1;P2%), where a
        /// parameter is a letter, one separator character, then the value, as in W=20. F passes
        /// values to the message lookup, A sets alignment L, R or C, W sets the width and D sets
        /// the QR dot size.
        /// </summary>
        private string replaceVariables(string source, PrintDefinition def, DataMessage dm, ReceiptItem ri, IdentityData id, PrintSettings ps, bool kopia)
        {

            string result = source;
            int lastPos = 100; //poistka zacyklenia - ak je viac 100 nahradeni v jednom renzazec,ukoncim
            int startPos = 0;
            int endPos = 0;
            int pi;
            string key = null;
            string pars = null;
            string paramval = null;

            //paramatre
            string values = null;
            char align = 'L';
            int width = 0;
            bool hidden;
            string dotSize = null; //moznost nastavit velkost bodky ak sa vykresluje QR code  napr. ;D=3
            char pading = ' ';

            int pocetParams = 0;
            int pocetNullParams = 0;
            int pocetValueParams = 0;

            string toReplace = string.Empty;

            bool applyEncoding = true;

            while (lastPos > 0)
            {
                applyEncoding = true;
                lastPos--;
                hidden = true;

                // startPos is not moved past a replacement, so the next search begins where the
                // substituted value starts.
                startPos = result.IndexOf("(%", startPos);
                if (startPos == -1)
                    break;

                // Searches from the current "(%", so a literal "%)" before it is not taken as its end.
                endPos = result.IndexOf("%)", startPos);


                // If no closing %) follows the opening mark, replacement stops and the rest of the
                // text is left as it is.
                if (endPos <= startPos)
                    break;

                // Options are reset for each placeholder. dotSize is not reset, so a D value set
                // on one placeholder carries over to a later QRIMG in the same template.
                values = null;
                align = 'L';
                width = 0;

                // Example: '(%DIC#W=12;A=R%)' gives 'DIC#W=12;A=R' here, which is then split into
                // key DIC and the parameters W=12 and A=R.
                key = result.Substring(startPos + 2, endPos - startPos - 2);

                pi = key.IndexOf('#');
                pading = ' ';
                
                if (pi > -1)
                {
                    pars = key.Substring(pi + 1);
                    key = key.Substring(0, pi);

                    foreach (string param in pars.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The first character picks the option, and unknown letters are ignored.
                        switch (param[0])
                        {
                            case 'F' :
                                values = param.Substring(2);
                                break;

                            case 'A':
                                align = param[2];
                                break;

                            case 'W' :
                                // A non-numeric W value makes Convert.ToInt32 throw a
                                // FormatException.
                                width = Convert.ToInt32(param.Substring(2));
                                break;
                            case 'D':
                                dotSize = param.Substring(2);
                                break;

                            case 'H':
                                hidden = true;
                                break;

                            case 'P':
                                pading = param[1];
                                break;
                        }
                                             
                    }
                   
                }
                else
                {
                    pars = String.Empty;
                }

                pocetParams++;

                //naplenie parametra

                paramval = null;
                // The lookup order sets precedence: an item value shadows an identity value with
                // the same key, which in turn shadows a message value. The special keys below
                // apply only when all three lookups return null.
                if (ri != null)
                    paramval = ri.GetParam(key);

                if (paramval == null)
                    paramval = id.GetParam(key);

                if (paramval == null)
                    paramval = dm.GetParam(key,values);

                // The logo is embedded as a data URI and skips HTML encoding so the URI stays
                // usable in markup. With no logo data, it renders as an empty string.
                if (paramval == null && key == "LOGO")
                {
                    applyEncoding = false;
                    if (id.Logo != null && id.Logo.Data != null)
                    {
                        paramval = "data:image/png;base64," + Convert.ToBase64String(id.Logo.Data);
                    }
                    else
                        paramval = String.Empty;
                }

                // The QR payload text comes from the message. A width below 64, including the
                // unset 0, becomes 200; for example, W=50 gives 200 and W=120 stays 120.
                if (paramval == null && key == "QRIMG")
                {

                    paramval = dm.createQrCode();
                    applyEncoding = false;
                    width = width < 64 ? 200 : width;
                    // On a copy, no image is built, and the raw payload text is inserted without
                    // HTML encoding.
                    if (!kopia)
                    {


                        // A D parameter wins over the settings' QRCodeDotSize. That value only
                        // goes into the data-dot-size attribute; the bitmap itself is drawn with
                        // module size 3.
                        if (string.IsNullOrEmpty(dotSize))
                            dotSize = ps.QRCodeDotSize;

                        //vygenerujem qr kod ako stream a vlozim to priamo do obrazky
                        QRCodeGenerator qrGenerator = new QRCodeGenerator();
                        QRCodeGenerator.QRCode qrcode = qrGenerator.CreateQrCode(paramval, QRCodeGenerator.ECCLevel.Q, false);

                        using (MemoryStream mortafaker = new MemoryStream())
                        {
                            using (Bitmap bitmap = qrcode.GetGraphic(3, Color.Black, Color.White))
                                bitmap.Save(mortafaker, ImageFormat.Png);
                            paramval = "\r\n<center><img data-type=\"qr\" data-dot-size=\"" + dotSize + "\" alt=\"" + paramval
                                     + "\" width=\"" + width +
                                     "\" src=\"data:image/png;base64"
                                     + "," + System.Convert.ToBase64String(mortafaker.ToArray())
                                     + "\"/>\r\n";

                            // The verification caption is added only for definitions that are not
                            // system definitions.
                            if (!def.SystemDefinition)
                                paramval += "OVERTE DOKLAD POMOCOU QR KÓDU\r\n";


                            paramval += "</center>";
                        }


                       
                    }
                    // Reset so the width step below neither cuts nor pads the generated image
                    // markup.
                    width = 0;
                }

                if (paramval == null && key == "FILE")
                    paramval = def.FileName;


                if (paramval == null && key == "DEFTYP")
                    paramval = def.Type;

                if (paramval == null && key == "NEPLATNY_DOKLAD")
                    paramval = ps.NeplatnyDokladText;


                if (paramval == null)
                {
                    if (hidden)
                        paramval = String.Empty;
                    else
                    {
                        paramval = "(!" + key + "!)";
                        pocetNullParams++;
                    }
                }

                toReplace = paramval;
                
                // Longer values are cut to the width, and shorter ones are padded with pading. The
                // C branch pads only on the left, up to width minus half the shortfall. For
                // example, W=10 and 'abc' give four pad characters and then 'abc', seven
                // characters in all.
                if (width > 0)
                {
                    if (toReplace.Length > width)
                        toReplace = toReplace.Substring(0, width);
                    else
                    {
                        if (align == 'L')
                            toReplace = toReplace.PadRight(width, pading);
                        else if (align == 'R')
                            toReplace = toReplace.PadLeft(width, pading);
                        else if (align == 'C')
                            toReplace = toReplace.PadLeft(width - (width - toReplace.Length) / 2, pading);
                    }
                    if (applyEncoding)
                        toReplace = HttpUtility.HtmlEncode(toReplace);
                }
                else if (applyEncoding)
                    toReplace = HttpUtility.HtmlEncode(toReplace);

                

                // Counting uses the raw value before padding, so a null or empty lookup counts as
                // missing even if padding filled it with spaces. When the missing key equals
                // HideIfNull, the section returns empty at once, without replacing the remaining
                // placeholders.
                if (!string.IsNullOrEmpty(paramval)) // ak je null, nedam pocet 
                    pocetValueParams++;
                else
                {
                    if (HideIfNull == key)
                        return String.Empty;
                }

                // Splices the value in place of the whole (%...%) span, including the
                // two-character closing mark.
                result = result.Substring(0, startPos) + toReplace + result.Substring(endPos + 2);

            }

            // Example: with three placeholders and one non-empty value, the section is kept unless
            // HideIfAnyNull is set. With zero non-empty values, HideIfAllNull blanks it. A
            // template without placeholders is never blanked by these flags.
            if (pocetParams > 0)
            {
                if (pocetValueParams == 0 && HideIfAllNull)
                    return String.Empty;

                if (pocetValueParams < pocetParams && HideIfAnyNull)
                    return String.Empty;
            }


            return result;
        }


        /// <summary>
        /// Returns the names from pars that appear neither in this section's own template nor in
        /// any direct child's, joined by commas. For example, missing DIC and DKP give 'DIC,DKP',
        /// and an empty string means all names are present. Children of children are not searched.
        /// </summary>
        protected string validate(string[] pars)
        {
            StringBuilder ret = new StringBuilder();

            bool contains = false;
            foreach (string par in pars)
            {
                if (!this.Contains(par))
                {
                    contains = false;
                    if (innerSections != null)
                    {
                        foreach (PrintSection ps in innerSections)
                        {
                            if (ps.Contains(par))
                            {
                                contains = true;
                                break;
                            }
                        }
                    }
                    if (!contains)
                    {
                        ret.Append(par);
                        ret.Append(',');
                    }
                }
            }
            // Removes the trailing comma.
            if (ret.Length > 0)
                ret.Length = ret.Length - 1;
            return ret.ToString();
        }

        /// <summary>
        /// Matches a placeholder written either bare, as (%DIC%), or with parameters, as (%DIC#.
        /// Only this section's own template is searched, so a section built from children matches
        /// nothing here.
        /// </summary>
        internal bool Contains(string param)
        {
            if (!string.IsNullOrEmpty(innerContent))
            {
                if (innerContent.Contains("(%" + param + "%)"))
                    return true;
                else if (innerContent.Contains("(%" + param + "#"))
                    return true;
                else
                    return false;
            }
            else
                return false;

        }
    }

    /// <summary>
    /// Header section that checks for required placeholders and, for an invalid receipt, appends
    /// the marker line prepared by PrireTiaPrint.
    /// </summary>
    public class PrintHeader : PrintSection
    {
        /// <summary>
        /// Placeholder keys that the header template or its direct children must contain for
        /// Validate to return an empty string.
        /// </summary>
        public static readonly string[] PovinneHeaderParametre = new string[] { 
            "DIC",
            "ICO",
            "HEADERTEXT",
            "DKP"
        };

        public PrintHeader(XmlTextReader xr) : base(xr)
        {
            
        }
           
        /// <summary>
        /// The marker line follows the header output and is ended with CRLF. PrireTiaPrint sets
        /// that text on the settings object it passes in before rendering an ND receipt.
        /// </summary>
        public override string GetContent(PrintDefinition pd, DataMessage dataMessage, ReceiptItem receiptItem, IdentityData identityData, PrintSettings printSettings, bool kopia, bool neplatnyDoklad)
        {
            if (neplatnyDoklad)
            {
                return base.GetContent(pd, dataMessage, receiptItem, identityData, printSettings, kopia, neplatnyDoklad) + printSettings.NeplatnyDokladText + "\r\n";
            }
            else
                return base.GetContent(pd, dataMessage, receiptItem, identityData, printSettings, kopia, neplatnyDoklad);
        }

        public string Validate()
        {
            return this.validate(PrintHeader.PovinneHeaderParametre);
        }
    }
}
