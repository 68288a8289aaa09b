using System;
using System.IO;
using eKasaRestServer;
using PrireTia;

namespace Tests
{
    /// <summary>
    /// A new CHDU taken through the program's first run: CHDU initialisation, then the identity
    /// and auth files of a cash register issued for the test.
    /// </summary>
    class Till : IDisposable
    {
        public readonly ChduStandIn Chdu = new ChduStandIn();
        public readonly string Files = TestFiles.Issue();
        public readonly SQLDriver Sql = new SQLDriver();

        public Till(bool loadAuthData = true)
        {
            MessageBoxes.Watch();
            // As at the program's start, the database is brought up to date.
            Sql.UpdateDatabase();
            Sql.Update("IUInitSetup", null, "true");
            Sql.Update("AUInitSetup", null, "true");
            Sql.Update("DriverPass", TestFiles.Password, null);
            // Receipts go straight to the driver unless a test turns these on.
            Sql.Update("EnableNexo", null, "false");
            Sql.Update("EnablePohoda", null, "false");
            // The unsent queue belongs to the device it was written on.
            string[,] queue = Sql.GetAllUnsentReceipts();
            for (int i = 0; i < queue.GetLength(0); i++)
                Sql.DeleteUnsendReceipt(queue[i, 0]);

            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(false, true);
            driver.InitializeChdu();
            driver.Init(false, true);
            driver.SetIdentificationData(Path.Combine(Files, "identity.xml"));
            if (loadAuthData)
            {
                driver.Init(false, true);
                driver.SetAuthificationDataFromFile(Path.Combine(Files, "authdata.xml"), TestFiles.Password);
            }
        }

        /// <summary>
        /// A started driver, as each job of the program starts it.
        /// </summary>
        public PrireTiaDriver Driver()
        {
            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(false, false);
            return driver;
        }

        public void Dispose()
        {
            PrireTia.PrireTia.ChduDriver.StopDevice();
            Chdu.Dispose();
        }
    }
}
