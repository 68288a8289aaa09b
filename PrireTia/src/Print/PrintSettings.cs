/*
 * Parses the shared print settings XML into the width, line length, printer encoding, QR dot size
 * and a table of markup tags. Each tag becomes a PrintNodeDef whose hex start and end sequences
 * are converted to bytes once, at load time. Those bytes are later copied straight into the print
 * stream. Any failure while parsing is rethrown as a settings parse error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace PrireTia.Print
{
    /// <summary>
    /// Spoločné nastavenia tlače zo súboru print_settings.xml:
    /// &lt;PrintSettings Width="" LineLength="" Encoding="" QRCodeDotSize=""&gt;
    ///   &lt;Node Name="b" HtmlStyle="" Start="hex" End="hex"/&gt;
    /// &lt;/PrintSettings&gt;
    /// </summary>
    public class PrintSettings
    {
        public PrintSettings(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // No external resources are resolved when the settings are loaded.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlElement root = doc.DocumentElement;

                Width = root.GetAttribute("Width");
                // A missing LineLength arrives as an empty string, which Convert.ToInt32 rejects,
                // so the whole load fails.
                LineLength = Convert.ToInt32(root.GetAttribute("LineLength"));
                QRCodeDotSize = root.GetAttribute("QRCodeDotSize");

                string encoding = root.GetAttribute("Encoding");
                int codePage;
                // Numeric text is taken as a code page number and anything else as an encoding
                // name such as "utf-8". An unknown encoding throws and is wrapped below.
                Encoding = int.TryParse(encoding, out codePage) ? Encoding.GetEncoding(codePage) : Encoding.GetEncoding(encoding);

                // GetElementsByTagName finds Node elements at any depth, not only the direct
                // children of the root.
                foreach (XmlElement node in root.GetElementsByTagName("Node"))
                {
                    // Dictionary.Add throws on a repeated Name, so duplicate tags make the whole
                    // file invalid.
                    NodeDefs.Add(node.GetAttribute("Name"), new PrintNodeDef(node.GetAttribute("HtmlStyle"), node.GetAttribute("Start"), node.GetAttribute("End")));
                }
            }
            catch (Exception ex)
            {
                throw new PrireTiaException((int)PrireTiaErrorCode.PrintEngine.SettingsFileParseError, "Chyba v súbore print_settings.xml: " + ex.Message);
            }
        }

        public string Width { get; private set; }

        public int LineLength { get; private set; }

        /// <summary>
        /// This value is not read from the file; callers set it.
        /// </summary>
        public string NeplatnyDokladText { get; set; }

        public string QRCodeDotSize { get; private set; }

        /// <summary>
        /// Kódová stránka tlačiarne.
        /// </summary>
        public Encoding Encoding { get; private set; }

        public Dictionary<string, PrintNodeDef> NodeDefs { get; } = new Dictionary<string, PrintNodeDef>();
    }

    /// <summary>
    /// A markup tag usable in templates: its CSS for the HTML view, and the printer bytes written
    /// at its start and end tags.
    /// </summary>
    public class PrintNodeDef
    {
        private readonly byte[] start;
        private readonly byte[] end;

        public PrintNodeDef(string htmlStyle, string startHex, string endHex)
        {
            HtmlStyle = htmlStyle;
            start = Html2Printer.stringToByteArrayFastest(startHex);
            end = Html2Printer.stringToByteArrayFastest(endHex);
        }

        public string HtmlStyle { get; private set; }

        public void PrintStart(MemoryStream ms)
        {
            // Writes the whole start sequence at the stream's current position.
            ms.Write(start, 0, start.Length);
        }

        public void PrintEnd(MemoryStream ms)
        {
            ms.Write(end, 0, end.Length);
        }
    }
}
