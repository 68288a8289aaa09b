using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using eKasaRestServer;
using PrireTia.CHDU;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the main window's menu opens and starts.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Item1 is column 2 of the first queued unsent receipt, Item2 column 3 of the receipt with
        /// the highest id, the one posted while the service ran.
        /// </summary>
        static Tuple<string, string> OfflineThenOnlineReceipt(Shop shop)
        {
            shop.StopService();
            shop.Post("/ekasa/v1/receipts", Shop.Receipt());
            shop.StartService();
            shop.Post("/ekasa/v1/receipts", Shop.Receipt());
            string[,] queue = shop.Till.Sql.GetAllUnsentReceipts();
            return Tuple.Create(queue[0, 2], shop.Till.Sql.GetReceiptsByDate("id = " + shop.Till.Sql.GetReceiptId("1 = 1 ORDER BY id DESC LIMIT 1"))[0, 3]);
        }

        [Fact]
        public void SettingsWindowSavesItsRows()
        {
            SQLDriver sql = new SQLDriver();
            using (new TestSettings(sql, "PohodaIco", "", null))
            using (SettingsWindow window = new SettingsWindow())
            {
                DataGridView grid = window.Controls.OfType<DataGridView>().Single();
                // The row is found by the setting's position in SettingsWindow.Names and the value
                // goes in its second column.
                grid.Rows[Array.IndexOf(SettingsWindow.Names, "PohodaIco")].Cells[1].Value = "12345678";

                window.Save();

                Assert.Equal("12345678", sql.Get("PohodaIco")[0]);
            }
        }

        [Fact]
        public void UnsentReceiptsArePrintedAsAList()
        {
            using (Shop shop = new Shop())
            {
                string receiptNumber = OfflineThenOnlineReceipt(shop).Item1;
                shop.ClearPrinted();

                Assert.True(shop.Till.Driver().PrintUnsent());

                Assert.Contains("NEODOSLANÉ DOKLADY", shop.Printed);
                // The number is padded to six characters, so 12 appears as 12 followed by four
                // spaces.
                Assert.Contains("PD č. " + receiptNumber.PadRight(6), shop.Printed);
            }
        }

        [Fact]
        public void ChduMessagesAreExportedAndSplitBySending()
        {
            using (Shop shop = new Shop())
            {
                var numbers = OfflineThenOnlineReceipt(shop);
                string folder = TestFiles.NewFolder();

                PrireTiaDriver driver = shop.Till.Driver();
                driver.ExportCHDU(folder + "/export.txt", new ChduFilterMessages());
                // Messages are sorted into Neodoslané for unsent and Odoslané for sent, each file
                // name ending in _ and the receipt number.
                driver.SeparateCHDUExport(folder + "/export.txt", folder);

                Assert.Single(Directory.GetFiles(folder + "/Neodoslané", "*_" + numbers.Item1 + ".xml"));
                Assert.Single(Directory.GetFiles(folder + "/Odoslané", "*_" + numbers.Item2 + ".xml"));
                Assert.Contains("<ekasa:RegisterReceiptRequest", File.ReadAllText(Directory.GetFiles(folder + "/Odoslané").Single()));

                // The last message of an export is split off too.
                string unsent = TestFiles.NewFolder();
                shop.Till.Driver().ExportCHDU(unsent + "/export.txt", new ChduFilterMessages { MessageType = EMessageType.LoginDocumentFail });
                driver.SeparateCHDUExport(unsent + "/export.txt", unsent);
                Assert.Single(Directory.GetFiles(unsent + "/Neodoslané", "*_" + numbers.Item1 + ".xml"));
            }
        }

        [Fact]
        public void ChduBlocksAreExportedAsHex()
        {
            using (Till till = new Till())
            {
                string file = Path.Combine(TestFiles.NewFolder(), "bloky.csv");

                till.Driver().ExportCHDU(file, EChduSaveOptionsMode.Hex);

                string[] lines = File.ReadAllLines(file);
                // Block 0 is the StartCHDU request: start flag, type 1, part 0; its data begins "<CHDU>".
                Assert.StartsWith("0;00;00;02;03;3C;43;48;44;55;3E;", lines[0]);
                // MessageBoxes records each box it closes as caption: text.
                Assert.Contains("Export CHDU: Export prebehol úspešne", MessageBoxes.Shown);
            }
        }

        [Fact]
        public void ServiceModeNeedsTheServicePassword()
        {
            SQLDriver sql = new SQLDriver();
            using (new TestSettings(sql, "Servis", null, "false"))
            {
                Assert.False(Main.UnlockService("heslo"));
                Assert.Equal("false", sql.Get("Servis")[1]);

                // Only Program.SERVIS_PASS sets column 1 of Servis to true; a wrong password
                // leaves it false.
                Assert.True(Main.UnlockService(Program.SERVIS_PASS));
                Assert.Equal("true", sql.Get("Servis")[1]);
            }
        }

        [Fact]
        public void ServiceSendsWhatTheChduHoldsAsUnsent()
        {
            using (Shop shop = new Shop())
            {
                OfflineThenOnlineReceipt(shop);

                shop.Till.Driver().SendUnsentCHDU();

                shop.Till.Driver();
                // A new driver's status must report -1 as the last failed block once
                // SendUnsentCHDU has sent the receipt made offline.
                Assert.Equal(-1, PrireTia.PrireTia.ChduDriver.GetStatus(CHDUCheckOptions.Hardware, DateTime.Now).LastFailBlock);
            }
        }

        [Fact]
        public void ServiceSendsAReceiptFromAFile()
        {
            using (Shop shop = new Shop())
            {
                shop.Till.Driver().ExecNDReceipt("<RegisterReceiptRequest><Header/><ReceiptData Amount=\"1.00\" ReceiptType=\"ND\"><Items>" +
                                                 "<Item Name=\"Skúška\" ItemType=\"K\" Quantity=\"1.00\" VatRate=\"20\" Price=\"1.00\"/></Items></ReceiptData></RegisterReceiptRequest>");

                Assert.Contains("NEPLATNÝ DOKLAD", shop.Printed);
                Assert.Contains("Skúška", shop.Printed);
            }
        }

        static int Get(string url)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                    return (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                // An error status such as 404 still comes with a response; 0 means nothing
                // answered, as with a refused connection.
                return ex.Response == null ? 0 : (int)((HttpWebResponse)ex.Response).StatusCode;
            }
        }

        [Fact]
        public void ServerRestarts()
        {
            string url = "http://127.0.0.1:" + Program.PORT + "/ekasa/v1/receipts";
            // Two runs show the server can be started again after it stopped.
            for (int run = 0; run < 2; run++)
            {
                Program.serverEnabled = true;
                Thread server = new Thread(Program.RestAPI);
                server.Start();
                // Polls up to 50 × 100 ms = 5 s; a GET on the receipts route answers 404 once the
                // server is listening.
                for (int i = 0; i < 50 && Get(url) != 404; i++)
                    Thread.Sleep(100);

                Assert.Equal(404, Get(url));

                Program.serverEnabled = false;
                server.Join();
                // After Join, 0 shows the port no longer answers.
                Assert.Equal(0, Get(url));
            }
        }

        static Process Vendor(string uploads)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorServer.exe");
            // VendorServer takes HTTP port 18092, FTP port 18121, the upload folder and the FTP
            // login from Program.
            Process vendor = Process.Start(new ProcessStartInfo("mono", string.Format("{0} 18092 18121 {1} \"{2}\" \"{3}\"", exe, uploads, Program.FTP_USER, Program.FTP_PASS))
                                           { UseShellExecute = false, RedirectStandardOutput = true });
            // VendorServer prints its line only after both listeners have started, so reading it
            // waits until the ports accept connections.
            vendor.StandardOutput.ReadLine();
            return vendor;
        }

        [Fact]
        public void UpdateInfoIsReadFromTheUpdateServer()
        {
            using (Process vendor = Vendor(TestFiles.NewFolder()))
            {
                try
                {
                    var info = XmlHandler.GetUpdateInfo("http://127.0.0.1:18092" + new Uri(Program.UPDATE_URL).AbsolutePath);

                    Assert.Equal("1.0.1.0", info["version"]);
                    Assert.Equal("true", info["available"]);
                }
                finally
                {
                    // VendorServer loops forever, so it is killed even when an assertion fails.
                    vendor.Kill();
                }
            }
        }

        [Fact]
        public void ErrorLogIsWrittenAndUploaded()
        {
            string uploads = TestFiles.NewFolder();
            using (Till till = new Till())
            using (new TestSettings(till.Sql, "SendErrors", null, "true"))
            using (Process vendor = Vendor(uploads))
            {
                try
                {
                    Environment.SetEnvironmentVariable("LOG_FTP_URL", "ftp://127.0.0.1:18121/assets/EvleVex/logs/");
                    string mark = Guid.NewGuid().ToString();

                    new ProgramLog(mark, "Test", "stack", LogType.ErrorLog);

                    string log = File.ReadAllText(ProgramLog.logFilePath.Replace('\\', '/'));
                    Assert.Contains(" Name: " + mark, log);
                    Assert.Contains("Specific: " + new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().Cast<System.Management.ManagementObject>().Single()["Caption"], log);
                    // The test expects the uploaded name to come from the company name with spaces
                    // and dots replaced: Testovacia predajňa s.r.o. becomes
                    // error-Testovacia-predajňa-s-r-o-.log.
                    Assert.Contains(mark, File.ReadAllText(Path.Combine(uploads, "error-Testovacia-predajňa-s-r-o-.log")));
                }
                finally
                {
                    vendor.Kill();
                }
            }
        }
    }
}
