/*
 * Converts an XHTML-like markup string into a raw byte stream for a receipt printer.
 * GeneratePrintOutput reads the markup node by node with XmlTextReader and appends bytes to one
 * MemoryStream. A br writes a line break, an img marked as qr writes a QR code sequence via
 * printQRcode, esc and prn elements write raw hex bytes, and any other element name writes start
 * and end sequences from the NodeDefs table in PrintSettings. Text is encoded with the settings'
 * Encoding and written only after the body element has been seen. stringToByteArrayFastest and
 * GetHexVal turn the hex strings of esc and prn into bytes.
 */
using System;
using System.Web;
using System.Text;
using System.Xml;
using System.IO;

namespace PrireTia.Print
{
    /*
    * 01  GS ( k pL pH cn fn n    Function 180
      For PDF417       
    * 02  GS ( k pL pH cn fn n    Function 165
      For QR Code
    * 03  GS ( k pL pH cn fn n    Function 167 
      For Micro PDF417
    */

    public class Html2Printer
    {
        /// <summary>
        /// Control bytes written directly: CR then LF for each br, and ESC ahead of the bytes of
        /// each esc element.
        /// </summary>
        public const byte CR = 0x0D;
        public const byte LF = 0x0A;
        public const byte ESC = 0x1B;

        public static byte[] GeneratePrintOutput(string html, PrintSettings printSettings)
        {
            byte[] retVal = null;

            // Stays true until the first body element is read; until then other elements are
            // skipped and text nodes are dropped, so text in a head section is not printed.
            bool isBody = true;

            // All output collects in this stream and is copied out once at the end; the markup
            // must be well-formed XML, or the reader throws partway and nothing is returned.
            using (MemoryStream ms = new MemoryStream())
            {
                using (StringReader htmlReader = new StringReader(html))
                {
                    using (XmlTextReader reader = new XmlTextReader(htmlReader))
                    {
                        while (reader.Read())
                        {
                            // Only elements, end elements, whitespace and text are handled;
                            // comments, CDATA and other node types write nothing.
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // detect body for the first time
                                if (isBody)
                                {
                                    // The body element itself writes nothing; its width attribute
                                    // is read but not used.
                                    if (reader.Name.Equals("body"))
                                    {
                                        isBody = false;
                                        string width = reader.GetAttribute("width");
                                    }
                                }
                                else
                                {
                                    switch (reader.Name)
                                    {
                                        case "br":
                                            ms.WriteByte(CR);
                                            ms.WriteByte(LF);
                                            break;
                                        case "img":
                                            {
                                                string width = reader.GetAttribute("width");
                                                string height = reader.GetAttribute("height");
                                                string type = reader.GetAttribute("data-type");

                                                string src = reader.GetAttribute("src");
                                                string alt = reader.GetAttribute("alt");

                                                // The QR payload comes from alt, not src; a qr image
                                                // with an empty alt falls through to the src branch.
                                                if ((type != null) && type.Equals("qr") && !String.IsNullOrEmpty(alt))
                                                {
                                                    string dotSize = reader.GetAttribute("data-dot-size");
                                                    // Used when data-dot-size is absent or empty; a
                                                    // non-numeric value makes Convert.ToInt32 throw.
                                                    int qrDotSize = 3;
                                                    if (!String.IsNullOrEmpty(dotSize))
                                                        qrDotSize = Convert.ToInt32(dotSize);

                                                    printQRcode(ms, alt, printSettings.Encoding, qrDotSize);
                                                }
                                                else
                                                {
                                                    // Everything after the first comma of src is decoded
                                                    // from Base64, and the decoded bytes are not
                                                    // written; a src with no comma gives IndexOf -1, so
                                                    // the whole string is decoded.
                                                    if (!String.IsNullOrEmpty(src))
                                                    {
                                                        // data:image/png;base64,...
                                                        byte[] imgdat = System.Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1));
                                                    }
                                                }
                                            }
                                            break;

                                        case "esc":
                                            {
                                                string val = reader.GetAttribute("val");
                                                if (!String.IsNullOrEmpty(val)) {

                                                    // The hex of val follows ESC, so val="40" yields the
                                                    // two bytes 1B 40.
                                                    ms.WriteByte(ESC);

                                                    byte[] esc = stringToByteArrayFastest(val);
                                                    ms.Write(esc, 0, esc.Length);
                                                }
                                            }
                                            break;
                                        case "prn":
                                            {
                                                string val = reader.GetAttribute("val");
                                                if (!String.IsNullOrEmpty(val))
                                                {
                                                    // Same as esc but without the ESC prefix, so any
                                                    // byte sequence can be sent as written.
                                                    byte[] esc = stringToByteArrayFastest(val);
                                                    ms.Write(esc, 0, esc.Length);
                                                }
                                            }
                                            break;
                                        default:
                                            // Elements with no NodeDefs entry write nothing
                                            // themselves, though their text still prints. For an
                                            // empty element such as <x/> the reader reports no
                                            // EndElement, so only PrintStart runs.
                                            if (printSettings.NodeDefs.ContainsKey(reader.Name))
                                            {
                                                printSettings.NodeDefs[reader.Name].PrintStart(ms);
                                            }
                                            break;
                                    }

                                }
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement)
                            {
                                // End tags are looked up by name in NodeDefs even before body has
                                // been found.
                                if (printSettings.NodeDefs.ContainsKey(reader.Name))
                                {
                                    printSettings.NodeDefs[reader.Name].PrintEnd(ms);
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Whitespace)
                            {
                                // Whitespace nodes are written regardless of isBody, so newlines
                                // and indentation between tags, including before body, reach the
                                // output.
                                byte[] textBytes = printSettings.Encoding.GetBytes(reader.Value);
                                ms.Write(textBytes, 0, textBytes.Length);
                            }
                            else if (reader.NodeType == XmlNodeType.Text && !isBody)
                            {
                                byte[] textBytes = printSettings.Encoding.GetBytes(reader.Value);
                                ms.Write(textBytes, 0, textBytes.Length);
                            }
                        }
                    }
                }

                retVal = ms.ToArray();
            }

            return retVal;
        }

        public static void printQRcode(MemoryStream ms, String qrdata, Encoding encoding, int dotsize)
        {
            // The three command bytes written ahead of the data in the store command count toward
            // its length, so 300 encoded bytes give 303.
            int storedatalength = encoding.GetByteCount(qrdata) + 3; // 1+n+2
            // The store length is split into low and high bytes: 300 encoded bytes give 303, so pL
            // = 47 and pH = 1.
            byte pL = (byte)(storedatalength % 256);
            byte pH = (byte)(storedatalength / 256);

            byte[] functionRSEL = new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 };

            // QR decode dot size default 3 (3x3)
            // function 167
            byte[] functionMODSIZ = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x00 };
            // Only the last byte varies; the cast keeps the low 8 bits of dotsize.
            functionMODSIZ[7] = (byte)dotsize;

            // QR error correction level default L M 48,49,50,51 (0x30 0x33)
            byte[] functionERROR = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 };

            // data store in symbol storage area by function 180
            byte[] functionSTOREPDF = new byte[] { 0x1D, 0x28, 0x6B, 0x00, 0x00, 0x31, 0x50, 0x30 };

            // Patches the two length bytes into the store command; they count its three command
            // bytes plus the data written right after it.
            functionSTOREPDF[3] = pL;
            functionSTOREPDF[4] = pH;
            // then data
            byte[] dataserial = encoding.GetBytes(qrdata);

            byte[] functionPRINTQR = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 };

            ms.Flush();

            // The setup commands come first, then the store command immediately followed by its
            // data, then the print command, which prints the symbol just stored.
            ms.Write(functionRSEL, 0, functionRSEL.Length);
            ms.Write(functionMODSIZ, 0, functionMODSIZ.Length);
            ms.Write(functionERROR, 0, functionERROR.Length);
            ms.Write(functionSTOREPDF, 0, functionSTOREPDF.Length);
            ms.Write(dataserial, 0, dataserial.Length);
            ms.Write(functionPRINTQR, 0, functionPRINTQR.Length);

            ms.Flush();
        }

        /// <summary>
        /// Parses pairs of hex digits, high digit first, so "1B0A" gives the bytes 0x1B and 0x0A.
        /// An odd length throws before any parsing; an empty string gives an empty array.
        /// </summary>
        internal static byte[] stringToByteArrayFastest(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");
            byte[] retArray = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                // For "1B": GetHexVal('1') is 1 and GetHexVal('B') is 11, so (1 << 4) + 11 = 27,
                // which is 0x1B.
                retArray[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }
            return retArray;
        }

        /// <summary>
        /// Subtracts 48 from characters below ':' ('0'–'9' give 0–9) and 55 from all others
        /// ('A'–'F' give 10–15); no character is rejected.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            int val = hex;
            //For uppercase A-F letters:
            return val - (val < 58 ? 48 : 55);
        }

    }
}
