/*
 * Exercises the file and terminal interfaces of the program. It covers a FileWatcher thread that
 * answers XML requests dropped into a watched folder, the TerminalGET and TerminalPOST file
 * endpoints, and the export and stock endpoints that start an external program found through PATH.
 * Each test wraps a Shop in TestSettings, whose arguments come in triples of setting name, text
 * value and flag value, the same shape SQLDriver.Update takes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using eKasaRestServer;
using Xunit;

namespace Tests
{
    public class PohodaTests
    {
        /// <summary>
        /// Pohoda writes its request file complete: here it appears at once, as a hard link.
        /// </summary>
        static string Exchange(string folder, string xml)
        {
            // This is the answer file the watcher writes, as set by PohodaOut.
            string output = Path.Combine(folder, "out.xml");
            // The request is first written in a separate folder outside the watched one, so the
            // watcher never sees a half-written file.
            string temp = Path.Combine(TestFiles.NewFolder(), "in.xml");
            // Removing the previous answer keeps the wait loop below from returning a stale file
            // from an earlier exchange.
            File.Delete(output);
            File.WriteAllText(temp, xml);
            // ln makes a hard link, so in.xml appears in the watched folder with its full content
            // in one step; WaitForExit ensures the link exists before polling starts.
            Process.Start("ln", temp + " " + Path.Combine(folder, "in.xml")).WaitForExit();
            // Polls up to 300 × 100 ms, about 30 seconds, until the answer exists and in.xml has
            // been removed. On timeout the loop ends anyway, and the read below fails if no answer
            // was written.
            for (int i = 0; i < 300 && !(File.Exists(output) && !File.Exists(Path.Combine(folder, "in.xml"))); i++)
                Thread.Sleep(100);
            return File.ReadAllText(output);
        }

        [Fact]
        public void WatchedFileIsAnsweredInTheOutputFile()
        {
            using (Shop shop = new Shop())
            {
                string folder = TestFiles.NewFolder();
                using (new TestSettings(shop.Till.Sql, "EnablePohoda", null, "true", "PohodaIn", folder + "/in.xml", null, "PohodaOut", folder + "/out.xml", null))
                {
                    // stopWatcher is a static flag read by FileWatcher.Run, so it is reset here in
                    // case an earlier run left it set.
                    FileWatcher.stopWatcher = false;
                    Thread watcher = new Thread(FileWatcher.Run);
                    watcher.Start();
                    // The watcher reads its settings before it starts watching.
                    Thread.Sleep(2000);
                    try
                    {
                        string receipt = Exchange(folder, Shop.Receipt());
                        Assert.Contains("<ekasa:RegisterReceiptResponse", receipt);
                        // The receipt answer must carry Success true, followed by a receipt id
                        // made of O- and 32 uppercase hex digits.
                        Assert.Matches("Success=\"true\" />\\s*<ekasa:ReceiptData Id=\"O-[0-9A-F]{32}\"", receipt);

                        string hardware = Exchange(folder, "<ekasa:RegisterHardwareRequest xmlns:ekasa=\"http://www.stormware.cz/schema/version_2/ekasa.xsd\"><ekasa:Header Uuid=\"" + Guid.NewGuid() +
                                                           "\"/><ekasa:Command>OPEN_DRAWER</ekasa:Command></ekasa:RegisterHardwareRequest>");
                        Assert.Contains("<ekasa:RegisterHardwareResponse", hardware);
                        Assert.Contains("Success=\"true\"", hardware);
                        // Opening the drawer through the file interface prints the same byte
                        // sequence as the REST drawer/open call in ReceiptTests.
                        Assert.EndsWith("\x1Bp022\x1Bp122", shop.Printed);

                        // Text that is not XML is still answered in out.xml, with error code 406
                        // and Success false.
                        string error = Exchange(folder, "<nie je XML");
                        Assert.Contains("EkasaErrorCode=\"406\"", error);
                        Assert.Contains("Success=\"false\"", error);
                    }
                    finally
                    {
                        // Join blocks until Run has returned, so no watcher thread outlives this
                        // test's settings and folder.
                        FileWatcher.stopWatcher = true;
                        watcher.Join();
                    }
                }
            }
        }

        [Fact]
        public void TerminalFilesAreServedOnlyWhenEnabled()
        {
            using (Shop shop = new Shop())
            {
                string folder = TestFiles.NewFolder();
                File.WriteAllText(folder + "/get.xml", "<doklady/>");
                // TerminalDelete true makes the GET endpoint remove the served file; this is
                // checked after the GET below.
                using (new TestSettings(shop.Till.Sql, "EnableTerminal", null, "true", "TerminalDelete", null, "true", "TerminalGET", folder + "/get.xml", null, "TerminalPOST", folder + "/post.xml", null))
                {
                    // The POST body is written unchanged to the TerminalPOST file.
                    Assert.Equal(201, shop.Post("/terminal/post/receipts", "<doklad/>").Item1);
                    Assert.Equal("<doklad/>", File.ReadAllText(folder + "/post.xml"));
                    // A null body makes Shop.Post send a GET; the answer is the content of the
                    // TerminalGET file.
                    Assert.Equal("<doklady/>", shop.Post("/terminal/get/receipts", null).Item2);
                    Assert.False(File.Exists(folder + "/get.xml"));
                }

                // With EnableTerminal false, both endpoints answer 405.
                using (new TestSettings(shop.Till.Sql, "EnableTerminal", null, "false"))
                {
                    Assert.Equal(405, shop.Post("/terminal/get/receipts", null).Item1);
                    Assert.Equal(405, shop.Post("/terminal/post/receipts", "<doklad/>").Item1);
                }
            }
        }

        static TestSettings PohodaSettings(Shop shop, string path, string user)
        {
            // Prepends the test output directory and the repository's stubs/explorer folder to
            // PATH, using the colon separator. Programs the code starts by name are then found
            // there first. The change lasts for the whole test process.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + ":" + Path.Combine(TestFiles.RepoRoot, "stubs/explorer") + ":" + Environment.GetEnvironmentVariable("PATH"));
            return new TestSettings(shop.Till.Sql, "EnableVydajka", null, "true", "EnableStore", null, "true", "VydajkaAuto", null, "true",
                                "PohodaPath", path, null, "PohodaUser", user, null, "PohodaPass", "admin", null);
        }

        [Fact]
        public void IssueSlipIsImportedIntoPohoda()
        {
            using (Shop shop = new Shop())
            using (PohodaSettings(shop, "Pohoda.exe", "Admin"))
            {
                // The stored path uses backslashes; converting them gives a path this system can
                // open.
                string response = Program.terminalResponsePath.Replace('\\', '/');
                // The answer file is deleted first, so the state check reads the answer of this
                // export only.
                File.Delete(response);

                Assert.Equal(201, shop.Post("/terminal/export/receipts", Shop.Receipt()).Item1);
                Assert.Contains("state=\"ok\"", File.ReadAllText(response));
                // The request file holds the EAN of the first item of Shop.Receipt.
                Assert.Contains("<typ:EAN>8581234567890</typ:EAN>", File.ReadAllText(Program.terminalRequestPath.Replace('\\', '/')));

                // An EAN that is not in stock makes the import fail: the status is 500, the body
                // carries an ERROR status, and the error text is kept in the static
                // Resource.statusText.
                var failed = shop.Post("/terminal/export/receipts", Shop.Receipt().Replace("8581234567890", "1111111111111"));
                Assert.Equal(500, failed.Item1);
                Assert.Contains("<status>ERROR</status>", failed.Item2);
                Assert.Equal("Došlo k chybe pri importe výdajky !\nInfo:\nZásoba s EAN 1111111111111 neexistuje", Resource.statusText);
            }
        }

        [Fact]
        public void StockOfAStoreComesAsJson()
        {
            using (Shop shop = new Shop())
            using (PohodaSettings(shop, "Pohoda.exe", "Admin"))
            {
                // The stock of store 2 comes back as one JSON object whose root array holds one
                // item with its category and prices.
                var response = shop.Post("/terminal/get/stock/2", null);

                Assert.Equal(201, response.Item1);
                Assert.Equal("{\"root\":[{\"ItemNo\":\"8580000000024\",\"Name\":\"Čaj\",\"Unit\":\"ks\",\"Category\":\"Nápoje\",\"CategoryID\":5,\"Prices\":[{\"VatRate\":20,\"SalePriceWithVat\":\"2.10\"}]}]}", response.Item2);
                // A stock item kept under no storage id gets the next category id.
                Assert.Contains("\"Name\":\"Voda\",\"Unit\":\"ks\",\"Category\":\"Minerálky\",\"CategoryID\":2,", shop.Post("/terminal/get/stock/3", null).Item2);
            }
        }

        [Fact]
        public void PohodaNeedsItsPathAndLogin()
        {
            using (Shop shop = new Shop())
            {
                using (PohodaSettings(shop, "", "Admin"))
                    Assert.Equal(424, shop.Post("/terminal/export/receipts", Shop.Receipt()).Item1);

                using (PohodaSettings(shop, "Pohoda.exe", ""))
                    Assert.Equal(401, shop.Post("/terminal/get/stock/1", null).Item1);

                using (PohodaSettings(shop, "Pohoda.exe", "Admin"))
                using (new TestSettings(shop.Till.Sql, "VydajkaAuto", null, "false"))
                {
                    var response = shop.Post("/terminal/export/receipts", Shop.Receipt());
                    Assert.Equal(201, response.Item1);
                    Assert.Equal("OK", response.Item2);
                }
            }
        }
    }
}
