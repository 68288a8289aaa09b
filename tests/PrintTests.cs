/*
 * Renders a receipt through a print template to printer bytes, without a printer. Templates writes
 * print_settings.xml and the PD.xml definition to a new folder, and PrireTiaPrint loads them.
 * GenerateHTML fills the definition from a DataMessage with identity data, and Html2Printer turns
 * that HTML into bytes in the settings' encoding. A folder without the settings file must be
 * rejected on load.
 */
using System;
using System.IO;
using System.Text;
using PrireTia;
using PrireTia.Print;
using PrireTia.WebClient;
using Xunit;

namespace Tests
{
    public class PrintTests
    {
        /// <summary>
        /// LineLength 48 and code page 852 shape the output; node b maps the &lt;b&gt; tag to the
        /// hex Start and End byte sequences written around bold text.
        /// </summary>
        const string Settings = "<PrintSettings Width=\"48ch\" LineLength=\"48\" Encoding=\"852\" QRCodeDotSize=\"4\">" +
                                "<Node Name=\"b\" HtmlStyle=\"font-weight:bold\" Start=\"1B4501\" End=\"1B4500\"/></PrintSettings>";

        /// <summary>
        /// Placeholders take options after #: W sets the field width and A=R aligns right. The item
        /// part applies to item types K and Z.
        /// </summary>
        const string Definition = "<bobi:PrintDefinition xmlns:bobi=\"urn:print\" Type=\"PD\">" +
                                  "<bobi:Header>DIČ: (%DIC%) IČO: (%ICO%) DKP: (%DKP%)\n<b>(%HEADERTEXT%)</b>\n</bobi:Header>" +
                                  "<bobi:Item Type=\"K,Z\">(%Name#W=20%)(%Price#W=8;A=R%)\n</bobi:Item>" +
                                  "<bobi:Footer>SPOLU(%TOTAL#W=23;A=R%)\n(%QRIMG%)</bobi:Footer></bobi:PrintDefinition>";

        /// <summary>
        /// The amount of 6.20 is the 7.20 item plus the -1.00 discount item.
        /// </summary>
        const string Receipt = "<ekasa:RegisterReceiptRequest xmlns:ekasa=\"http://financnasprava.sk/ekasa/schema/v2\">" +
                               "<ekasa:ReceiptData Amount=\"6.20\" ReceiptType=\"PD\" ReceiptNumber=\"3\"><ekasa:Items>" +
                               "<ekasa:Item ItemType=\"K\" Name=\"Káva (20%)\" Price=\"7.20\" Quantity=\"1\" VatRate=\"20.00\"/>" +
                               "<ekasa:Item ItemType=\"Z\" Name=\"Zľava\" Price=\"-1.00\" Quantity=\"1\" VatRate=\"20.00\"/>" +
                               "</ekasa:Items></ekasa:ReceiptData></ekasa:RegisterReceiptRequest>";

        /// <summary>
        /// withSettings false leaves out print_settings.xml, for the rejection test.
        /// </summary>
        static string Templates(bool withSettings)
        {
            string dir = TestFiles.NewFolder();
            if (withSettings)
                File.WriteAllText(Path.Combine(dir, "print_settings.xml"), Settings);
            File.WriteAllText(Path.Combine(dir, "PD.xml"), Definition);
            return dir;
        }

        [Fact]
        public void TemplateRendersReceiptToPrinterBytes()
        {
            IdentityData id = new IdentityData(File.ReadAllText(Path.Combine(TestFiles.Issue(), "identity.xml")));
            PrireTiaPrint print = new PrireTiaPrint();
            print.LoadDefintions(Templates(true));
            DataMessage dm = new DataMessage(Receipt);
            dm.SetIdentityData(id);

            string html = print.GenerateHTML(dm, print.Definitions.Settings, id, false, true);
            byte[] bytes = Html2Printer.GeneratePrintOutput(html, print.Definitions.Settings);
            // The bytes are decoded with code page 852, the Encoding of the settings, so accented
            // text compares as written.
            string text = Encoding.GetEncoding(852).GetString(bytes);

            // The IČO is expected to be the DIČ without its first two characters.
            Assert.Contains("DIČ: " + TestFiles.Dic + " IČO: " + TestFiles.Dic.Substring(2) + " DKP: " + TestFiles.Dkp, text);
            // HEADERTEXT renders as OFF-LINE DOKLAD here, wrapped in the Start and End bytes of
            // the b node.
            Assert.Contains("\x1B\x45\x01OFF-LINE DOKLAD\x1B\x45\x00", text);
            // The name is padded to 20 and the price right-aligned in 8. "Káva (20%)" has 10
            // characters, so it is followed by 10 spaces, then four spaces and 7.20.
            Assert.Contains("Káva (20%)".PadRight(20) + "7.20".PadLeft(8), text);
            Assert.Contains("Zľava".PadRight(20) + "-1.00".PadLeft(8), text);
            // SPOLU plus a 23-wide total gives 28 characters, the same width as an item line.
            Assert.Contains("SPOLU" + "6.20".PadLeft(23), text);
            // The QR code goes to the printer as ESC/POS commands carrying the offline QR text.
            Assert.Contains("\x1D(k\x03\x00\x31\x43\x04", text);
            Assert.Contains(":" + TestFiles.Dkp + ":", text);
        }

        [Fact]
        public void FolderWithoutSettingsIsRejected()
        {
            PrireTiaException ex = Assert.Throws<PrireTiaException>(() => new PrireTiaPrint().LoadDefintions(Templates(false)));

            // This ErrorCode is the value LoadDefintions gives for a folder without
            // print_settings.xml.
            Assert.Equal(2007, ex.ErrorCode);
        }
    }
}
