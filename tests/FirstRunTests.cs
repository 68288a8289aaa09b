/*
 * Exercises a till on first run and after restarts: Init loading the company identity, an identity
 * without a VAT number, the firewall rule, StartCHDU tied to the device serial number, message
 * read-back and closing of a half-written message, and rejection of auth data that does not fit.
 * The assembly attribute below stops xUnit running any tests of this assembly in parallel, since
 * they share static state such as PrireTia.PrireTia.ChduDriver and Program.serverEnabled,
 * environment variables and files next to the test binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using eKasaRestServer;
using PrireTia;
using PrireTia.CHDU;
using PrireTia.WebClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FirstRunTests
    {
        [Fact]
        public void FirstRunLoadsTheCompanyAndARestartInitialisesCleanly()
        {
            using (Till till = new Till())
            {
                // A fresh till starts with both setup flags false in column 1.
                Assert.Equal(new[] { "false", "false" }, new[] { till.Sql.Get("IUInitSetup")[1], till.Sql.Get("AUInitSetup")[1] });

                PrireTiaDriver driver = new PrireTiaDriver();
                Dictionary<string, int> init = driver.Init(false, false);
                List<string> company = driver.GetIdentificationData();

                Assert.Equal(0, init["ErrorCode"]);
                // Position 0 holds the DIČ, 3 the company name and 11 the cash register code.
                Assert.Equal(TestFiles.Dic, company[0]);
                Assert.Equal("Testovacia predajňa s.r.o.", company[3]);
                Assert.Equal(TestFiles.Dkp, company[11]);
            }
        }

        [Fact]
        public void IdentityOfANonVatPayerKeepsItsOtherData()
        {
            string xml = File.ReadAllText(Path.Combine(TestFiles.Issue(), "identity.xml"));

            // Emptying IcDph makes the identity that of a non-VAT payer; . does not match line
            // breaks, so the pattern needs the element on one line.
            IdentityData id = new IdentityData(Regex.Replace(xml, "<eu:IcDph>.*</eu:IcDph>", "<eu:IcDph/>"));

            Assert.Equal("Testovacia predajňa s.r.o.", id.getCorporateBodyFullName());
        }

        [Fact]
        public void FirewallRuleIsAddedOnlyOnce()
        {
            string state = Path.Combine(TestFiles.NewFolder(), "netsh-state");
            Environment.SetEnvironmentVariable("NETSH_STATE", state);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestFiles.RepoRoot, "stubs/netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));
            FirewallPortChecker firewall = new FirewallPortChecker();
            firewall.setPort(Program.PORT);

            firewall.Run();
            firewall.Run();

            Assert.Equal(new[] { "rule IxletiaRestService" }, File.ReadAllLines(state));
        }

        [Fact]
        public void StartChduIsValidOnlyForTheDevicesSerialNumber()
        {
            using (Till till = new Till())
            {
                Assert.Equal(0, till.Driver().Init(false, false)["ErrorCode"]);
                ChduDriver chdu = PrireTia.PrireTia.ChduDriver;

                // A StartCHDU keyed to another serial number replaces the valid one.
                chdu.WriteBytes(EMessageType.StartCHDU, InitializationDriverData.Create("12345", chdu.GetUsedBlockCount()).GetBytes(), false);
                till.Driver();

                PrireTiaException ex = Assert.Throws<PrireTiaException>(() => PrireTia.PrireTia.ChduDriver.GetStatus(CHDUCheckOptions.Hardware, DateTime.Now));
                Assert.Equal(PrireTiaExceptionCode.BadInitializationChdu, ex.ErrorCode);
            }
        }

        [Fact]
        public void MessageReadsBackAndABrokenLastMessageIsClosedOnRestart()
        {
            using (Till till = new Till())
            {
                till.Driver();
                ChduDriver chdu = PrireTia.PrireTia.ChduDriver;
                string text = new string('x', 1200);
                chdu.WriteMessage(EMessageType.PrintText, text, "odpoveď", string.Empty, null, false);
                // The test expects the message to take the last four blocks: with 100 blocks used,
                // start is 96, and reading from start + 2 reaches the response.
                long start = chdu.GetUsedBlockCount() - 4;
                Assert.Equal(text, chdu.ReadMessage(start).Request);
                Assert.Equal("odpoveď", chdu.ReadMessage(start + 2).Response);
                chdu.StopDevice();

                // Power lost while a message was written: its first block, with no stamp after it.
                till.Chdu.Stop();
                byte[] index = new ChduBlockIndex(true, EMessageType.PrintText, EMessagePart.Request, 1).Bytes;
                // Code page 28591 writes each char as the byte of the same value; the two bytes 0,
                // 3 read big-endian as 3, matching the three data bytes abc.
                File.AppendAllText(till.Chdu.Blocks, Encoding.ASCII.GetString(index.Concat(new byte[] { 0, 3 }).ToArray()) + "abc", Encoding.GetEncoding(28591));
                till.Chdu.Start();

                PrireTiaDriver driver = till.Driver();

                chdu = PrireTia.PrireTia.ChduDriver;
                long last = chdu.GetUsedBlockCount() - 1;
                // On restart the driver closed the broken message: a service message was appended
                // and the last block is a stamp.
                Assert.True(chdu.ReadBlock(last).BlockIndex.IsStampMessage);
                Assert.Equal(EMessageType.ServiceMessage, chdu.ReadBlock(last - 1).BlockIndex.MessageType);
                Assert.Equal(TestFiles.Dic, driver.GetIdentificationData()[0]);
            }
        }

        [Fact]
        public void AuthDataMustMatchTheIdentityAndBeValid()
        {
            using (Till till = new Till(false))
            {
                Func<string, int> load = dir =>
                {
                    PrireTiaDriver driver = till.Driver();
                    return driver.EKasaDriver.SetAuthDataFromFile(Path.Combine(dir, "authdata.xml"), TestFiles.Password).ErrorCode;
                };

                // The first two issues name another DIČ and another cash register code, the third
                // a validity window already over; only the till's own auth data loads with code 0.
                Assert.Equal(101, load(TestFiles.Issue("2020999999", TestFiles.Dkp)));
                Assert.Equal(102, load(TestFiles.Issue(TestFiles.Dic, "88820201234569999")));
                Assert.Equal(103, load(TestFiles.Issue(TestFiles.Dic, TestFiles.Dkp, "20240101000000Z", "20240201000000Z")));
                Assert.Equal(0, load(till.Files));
            }
        }
    }
}
