/*
 * Drives receipts through the REST server against a running service process and checks the HTTP
 * answer, the till's receipt table and the printout. It covers online registration, the offline
 * path with its unsent queue and later resend, a copy of the last receipt, a corrected item, the
 * connection test and drawer, and receipts that must be refused.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ReceiptTests
    {
        /// <summary>
        /// Reads one receipt row by id; the columns used here are 1 uid, 6 mod and 8 paycash, as
        /// SqlDriverTests also shows.
        /// </summary>
        static string[,] Row(Shop shop, string receiptId)
        {
            return shop.Till.Sql.GetReceiptsByDate("id = " + receiptId);
        }

        [Fact]
        public void ReceiptIsRegisteredStoredAndPrinted()
        {
            using (Shop shop = new Shop())
            {
                var response = shop.Post("/ekasa/v1/receipts", Shop.Receipt());

                Assert.Equal(201, response.Item1);
                // Group 1 holds the O- id of the registered receipt, which is used to find its
                // row.
                string uid = Regex.Match(response.Item2, "<receiptId>(O-[0-9A-F]{32})</receiptId>").Groups[1].Value;
                string id = shop.Till.Sql.GetReceiptId("uid = '" + uid + "'");
                Assert.Equal("ONLINE", Row(shop, id)[0, 6]);
                // paycash holds the 3.00 cash (HO) payment of the sample receipt, not its 7.00
                // total.
                Assert.Equal("3.00", Row(shop, id)[0, 8]);
                Assert.Contains("Káva", shop.Printed);
                // SPOLU, 7.00 padded to 39 characters and " EUR" together make a 48-character
                // line.
                Assert.Contains("SPOLU" + "7.00".PadLeft(39) + " EUR", shop.Printed);
                Assert.Contains("1P0" + uid, shop.Printed);
            }
        }

        [Fact]
        public void ReceiptGoesOfflineWhenTheServiceIsDown()
        {
            using (Shop shop = new Shop())
            {
                // With the service stopped, the receipt is still accepted but registered offline.
                shop.StopService();

                var response = shop.Post("/ekasa/v1/receipts", Shop.Receipt());

                Assert.Equal(201, response.Item1);
                // An offline answer carries the 44-character OKP and an empty receiptId.
                string okp = Regex.Match(response.Item2, "<okp>([0-9a-f-]{44})</okp><receiptId></receiptId>").Groups[1].Value;
                Assert.Contains("OFF-LINE DOKLAD", shop.Printed);
                Assert.Contains("OKP: " + okp, shop.Printed);
                string[,] queue = shop.Till.Sql.GetAllUnsentReceipts();
                // The last queue row is the receipt just posted; column 0 of the queue is the
                // receipt id.
                Assert.Equal("OFFLINE", Row(shop, queue[queue.GetLength(0) - 1, 0])[0, 6]);
            }
        }

        [Fact]
        public void QueuedReceiptsAreSentWhenTheServiceIsBack()
        {
            using (Shop shop = new Shop())
            {
                shop.StopService();
                shop.Post("/ekasa/v1/receipts", Shop.Receipt());
                string[,] queue = shop.Till.Sql.GetAllUnsentReceipts();
                string id = queue[queue.GetLength(0) - 1, 0];
                shop.StartService();

                // The body "x" only makes Shop.Post send a POST. The resend empties the queue,
                // fills the uid and turns the row ONLINE.
                var response = shop.Post("/ekasa/v1/receipts/send/offline", "x");

                Assert.Equal(201, response.Item1);
                Assert.Equal(0, shop.Till.Sql.GetAllUnsentReceipts().GetLength(0));
                Assert.Matches("^O-[0-9A-F]{32}$", Row(shop, id)[0, 1]);
                Assert.Equal("ONLINE", Row(shop, id)[0, 6]);
            }
        }

        [Fact]
        public void LastReceiptIsPrintedAsACopy()
        {
            using (Shop shop = new Shop())
            {
                shop.Post("/ekasa/v1/receipts", Shop.Receipt());
                // Deleting the print file leaves only the copy's output for the checks below.
                shop.ClearPrinted();

                var response = shop.Post("/ekasa/v1/receipts/print/last", "x");

                Assert.Equal(201, response.Item1);
                Assert.Contains("POKLADNIČNÝ DOKLAD - KÓPIA", shop.Printed);
                Assert.Contains("Káva", shop.Printed);
            }
        }

        [Fact]
        public void CorrectedItemIsSentWithItsReferenceReceipt()
        {
            using (Shop shop = new Shop())
            {
                // Turns the first (Chlieb) item into a correction item of type O that refers to an
                // earlier receipt id; that reference is printed on the receipt.
                string receipt = Shop.Receipt().Replace("ItemType=\"K\" Quantity=\"2.000\"", "ItemType=\"O\" ReferenceReceiptId=\"O-7DBCDA8A56EE4F31BCDA8A56EE2F31AC\" Quantity=\"2.000\"");

                Assert.Equal(201, shop.Post("/ekasa/v1/receipts", receipt).Item1);
                Assert.Contains("Ref. doklad: O-7DBCDA8A56EE4F31BCDA8A56EE2F31AC", shop.Printed);
            }
        }

        [Fact]
        public void ConnectionTestAndDrawerAnswer()
        {
            using (Shop shop = new Shop())
            {
                var test = shop.Post("/ekasa/v1/connection/test", "x");
                Assert.Equal(201, test.Item1);
                Assert.Contains("<data>OK</data>", test.Item2);

                Assert.Equal(201, shop.Post("/ekasa/v1/drawer/open", "x").Item1);
                // This uses Equal, not Contains: a fresh Shop has printed nothing before, so the
                // drawer bytes are the whole output.
                Assert.Equal("\x1Bp022\x1Bp122", shop.Printed);
            }
        }

        [Fact]
        public void RejectedReceiptsAreNeitherSentNorPrinted()
        {
            using (Shop shop = new Shop())
            {
                string receipt = Shop.Receipt();
                Assert.Equal(201, shop.Post("/ekasa/v1/receipts", receipt).Item1);
                shop.ClearPrinted();

                // Reusing the same string repeats the Header Uuid of the accepted receipt, and
                // posting it again is refused with 500.
                Assert.Equal(500, shop.Post("/ekasa/v1/receipts", receipt).Item1);
                // An item name containing # is refused with 406.
                Assert.Equal(406, shop.Post("/ekasa/v1/receipts", Shop.Receipt("Chlieb #1,ks")).Item1);
                // A file named after the print file plus .off makes the printer count as not
                // connected.
                System.IO.File.WriteAllText(shop.Till.Chdu.Print + ".off", "");
                var response = shop.Post("/ekasa/v1/receipts", Shop.Receipt());

                Assert.Equal(500, response.Item1);
                Assert.Equal("<error>Nie je pripojená tlačiareň !</error>", response.Item2);
                // Printed is empty after ClearPrinted, so none of the three refused receipts
                // printed anything.
                Assert.Equal("", shop.Printed);
            }
        }
    }
}
