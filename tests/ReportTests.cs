/*
 * Checks the daily report and cash deposits. The report test clears the receipts table, registers
 * receipts and cash movements of known amounts, and checks the totals printed for today. The
 * deposit test checks the printout and the stored row of a single deposit.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using eKasaRestServer;
using Xunit;

namespace Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Builds a request whose one payment equals amount. Only PD receipts get an item, and
        /// extra adds attributes such as tax fields or an invoice number to ReceiptData.
        /// </summary>
        static string Receipt(string type, string amount, string payment, string extra = "")
        {
            string item = type == "PD" ? "<ekasa:Item Name=\"Chlieb,ks\" ItemType=\"K\" Quantity=\"1.000\" VatRate=\"20.00\" UnitPrice=\"" + amount + "\" Price=\"" + amount + "\"/>" : "";
            return "<ekasa:RegisterReceiptRequest xmlns:ekasa=\"http://www.stormware.cz/schema/version_2/ekasa.xsd\"><ekasa:Header Uuid=\"" + System.Guid.NewGuid() + "\"/>" +
                   "<ekasa:ReceiptData ReceiptType=\"" + type + "\" Amount=\"" + amount + "\" " + extra + "><ekasa:Items>" + item + "</ekasa:Items>" +
                   "<ekasa:Payments><ekasa:Payment PaymentType=\"" + payment + "\" Amount=\"" + amount + "\"/></ekasa:Payments></ekasa:ReceiptData></ekasa:RegisterReceiptRequest>";
        }

        static void CashMovement(Shop shop, string xml)
        {
            // Cash movements go straight to the driver from shop.Till, not through the REST
            // server; Execute must report success.
            PrireTiaDriver driver = shop.Till.Driver();
            driver.setXML(xml);
            Assert.True(driver.Execute());
        }

        [Fact]
        public void DailyReportTotalsTheDaysReceipts()
        {
            using (Shop shop = new Shop())
            {
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + shop.Till.Sql.databasePath))
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM receipts", connection))
                {
                    // Clears every receipt, so only the rows added below count in today's totals.
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                shop.Post("/ekasa/v1/receipts", Receipt("PD", "10.00", "HO", "TaxBaseBasic=\"8.33\" BasicVatAmount=\"1.67\""));
                shop.Post("/ekasa/v1/receipts", Receipt("PD", "12.00", "KA", "TaxBaseBasic=\"10.00\" BasicVatAmount=\"2.00\""));
                shop.Post("/ekasa/v1/receipts", Receipt("PD", "6.00", "ST", "TaxBaseBasic=\"5.00\" BasicVatAmount=\"1.00\""));
                shop.Post("/ekasa/v1/receipts", Receipt("UF", "25.00", "HO", "InvoiceNumber=\"FV2026001\""));
                CashMovement(shop, new XmlHandler().CreateVklad("50.50"));
                CashMovement(shop, new XmlHandler().CreateVyber("20.00"));
                // A receipt the driver refused keeps its error text as mod and is not counted.
                shop.Till.Sql.InsertReceipt(new Dictionary<string, string> { { "uid", "" }, { "amount", "99.00" }, { "receipttype", "PD" }, { "mod", "Chyba" }, { "paycash", "99.00" } });
                shop.ClearPrinted();

                Assert.Equal(201, shop.Post("/ekasa/v1/reports/print/today", "x").Item1);

                string report = shop.Printed;
                // The sales total of 28.00 is the three PD receipts, 10.00 + 12.00 + 6.00. The UF
                // invoice payment and the refused 99.00 row are left out.
                Assert.Contains("Tržba CELKOM" + "28.00 EUR".PadLeft(36), report);
                // The HO payment of 10.00 is reported as cash, the KA payment of 12.00 as card,
                // and the ST payment of 6.00 under Stravenkami; each line is 48 characters wide.
                Assert.Contains(" -V hotovosti" + "10.00 EUR".PadLeft(35), report);
                Assert.Contains(" -Kartou" + "12.00 EUR".PadLeft(40), report);
                Assert.Contains(" -Stravenkami" + "6.00 EUR".PadLeft(35), report);
                Assert.Contains("Vklady" + "50.50 EUR".PadLeft(42), report);
                Assert.Contains("Vybery" + "20.00 EUR".PadLeft(42), report);
                // The UF receipt is shown as an invoice payment of 25.00.
                Assert.Contains("Úhrady faktúr" + "25.00 EUR".PadLeft(35), report);
                // The drawer total of 65.50 = 10.00 cash sales + 50.50 deposit − 20.00 withdrawal
                // + 25.00 invoice paid with HO.
                Assert.Contains("V zásuvke" + "65.50 EUR".PadLeft(39), report);
                // The VAT line sums the tax fields of the PD receipts: base 8.33 + 10.00 + 5.00 =
                // 23.33, VAT 1.67 + 2.00 + 1.00 = 4.67, total 28.00.
                Assert.Contains("20%         23.33       4.67        28.00", report);
            }
        }

        [Fact]
        public void DepositIsRegisteredPrintedAndStored()
        {
            using (Shop shop = new Shop())
            {
                CashMovement(shop, new XmlHandler().CreateVklad("50.50"));

                Assert.Contains("VKLAD", shop.Printed);
                Assert.Contains("SPOLU" + "50.50".PadLeft(39) + " EUR", shop.Printed);
                string[,] rows = shop.Till.Sql.GetReceiptsByDate("id = " + shop.Till.Sql.GetReceiptId("1 = 1 ORDER BY id DESC LIMIT 1"));
                // These are columns 2 amount, 6 mod, 8 paycash and 10 receipttype of the newest
                // row; a deposit is stored as an ONLINE VK receipt paid fully in cash.
                Assert.Equal(new[] { "50.50", "ONLINE", "50.50", "VK" }, new[] { rows[0, 2], rows[0, 6], rows[0, 8], rows[0, 10] });
            }
        }
    }
}
