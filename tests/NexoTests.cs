/*
 * Tests card payments through a payment terminal process. Each card test starts NexoTerminal.exe
 * on port 18091, enables the terminal settings in the till database, posts a receipt through the
 * REST server, and checks what is printed, stored or answered. The terminal process is killed in a
 * finally block, so a failed assertion does not leave it holding the port for the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class NexoTests
    {
        /// <summary>
        /// This is the same port the terminal process is started with below, so the NexoUrl setting
        /// reaches it.
        /// </summary>
        const string Url = "http://127.0.0.1:18091/";

        /// <summary>
        /// The terminal stand-in, which declines 13.13 EUR.
        /// </summary>
        static Process Terminal()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NexoTerminal.exe");
            // Runs under mono with the port and the declined amount as arguments; standard output
            // is redirected so the first line can be read.
            ProcessStartInfo start = new ProcessStartInfo("mono", exe + " 18091 13.13") { UseShellExecute = false, RedirectStandardOutput = true };
            // These credentials match the NexoUser and NexoPass settings that the card tests
            // write.
            start.EnvironmentVariables["NEXO_AUTH"] = "pokladna1:tajne";
            Process terminal = Process.Start(start);
            // Blocks until the process writes its first line, so no receipt is posted before then.
            terminal.StandardOutput.ReadLine();
            return terminal;
        }

        static string CardReceipt(string card)
        {
            // Swaps only the 4.00 card payment of the sample receipt; the 3.00 cash payment is
            // left as it is.
            return Shop.Receipt().Replace("PaymentType=\"KA\" Amount=\"4.00\"", "PaymentType=\"KA\" Amount=\"" + card + "\"");
        }

        [Fact]
        public void CardPaymentIsPrintedWithTheTerminalsAnswer()
        {
            using (Shop shop = new Shop())
            using (new TestSettings(shop.Till.Sql, "EnableNexo", null, "true", "NexoUrl", Url, null, "NexoUser", "pokladna1", null, "NexoPass", "tajne", null))
            using (Process terminal = Terminal())
            {
                try
                {
                    Assert.Equal(201, shop.Post("/ekasa/v1/receipts", CardReceipt("4.00")).Item1);

                    // The card line and the AID come from the terminal's answer, so finding them
                    // on the printout shows that answer was merged into the receipt.
                    Assert.Contains("MASTERCARD 541333******0019", shop.Printed);
                    Assert.Contains("AID: A0000000041010", shop.Printed);
                }
                finally
                {
                    terminal.Kill();
                }
            }
        }

        [Fact]
        public void DeclinedPaymentIsNeitherRegisteredNorPrinted()
        {
            using (Shop shop = new Shop())
            {
                string folder = TestFiles.NewFolder();
                // Records the id of the newest receipt before the post; it is compared afterwards
                // to prove the declined payment inserted no row.
                string count = shop.Till.Sql.GetReceiptId("1 = 1 ORDER BY id DESC LIMIT 1");
                using (new TestSettings(shop.Till.Sql, "EnableNexo", null, "true", "NexoUrl", Url, null, "NexoUser", "pokladna1", null, "NexoPass", "tajne", null,
                                        "EnablePohoda", null, "true", "PohodaOut", folder + "/out.xml", null))
                using (Process terminal = Terminal())
                {
                    try
                    {
                        var response = shop.Post("/ekasa/v1/receipts", CardReceipt("13.13"));

                        // The 402 status and the message follow from the terminal declining 13.13.
                        Assert.Equal(402, response.Item1);
                        Assert.Equal("Platba zamietnutá !", response.Item2);
                        Assert.Equal("", shop.Printed);
                        Assert.Equal(count, shop.Till.Sql.GetReceiptId("1 = 1 ORDER BY id DESC LIMIT 1"));
                        // The decline is also written, as error code 402, to the output file named
                        // by the PohodaOut setting.
                        Assert.Contains("EkasaErrorCode=\"402\"", File.ReadAllText(folder + "/out.xml"));
                    }
                    finally
                    {
                        terminal.Kill();
                    }
                }
            }
        }

        [Fact]
        public void ReceiptWithoutCardAmountSkipsTheTerminal()
        {
            using (Shop shop = new Shop())
            using (new TestSettings(shop.Till.Sql, "EnableNexo", null, "true", "NexoUrl", Url, null))
            {
                Assert.Equal(201, shop.Post("/ekasa/v1/receipts", CardReceipt("0.00")).Item1);
                Assert.DoesNotContain("MASTERCARD", shop.Printed);
            }
        }
    }
}
