/*
 * Holds the application's shared constants and data paths, runs the embedded Grapevine HTTP
 * server, switches start-at-logon on and off, and provides the entry point. Main lets only one
 * process run, by means of a named mutex. It sets Slovak message box captions, constructs Main and
 * runs a message loop with no form. RestAPI blocks its calling thread while the server runs. It
 * polls the shared serverEnabled flag every 10 ms, so other code stops the server by setting that
 * flag to false.
 */
using PrireTia;
using System;
using System.Windows.Forms;
using Grapevine.Core.Server;
using Grapevine.Core.Log;
using System.Security.Principal;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace eKasaRestServer
{
    static class Program
    {
        public const string SERVIS_PASS = "<service-password>";
        public const string FTP_USER = "<ftp-user>";
        public const string FTP_PASS = "<ftp-password>";
        public const string UPDATE_URL = "http://updates.example/info/assets/ElioRestServer/update/updateinfo.xml";
        public const string UPDATE_SETUPS_URL = "ftp://updates.example/assets/ElioRestServer/update/setups/";
        public const string UPDATE_DOWNLOAD_URL = "http://updates.example/info/assets/ElioRestServer/update/setups/";
        public const int PORT = 8080;
        /// <summary>
        /// Grapevine treats "*" as every host name, so the server answers on any local address at
        /// PORT.
        /// </summary>
        public const string HOST = "*";
        public const string PROTOCOL = "http://";
        public const string PATH = "/ekasa/v1/receipts";
        public const string PATH_TO_DISPLAY = "/ekasa/v1/receipts";
        public const string OPEN_DRAWER_COMMAND = "\x1bp022\x1bp122";
        public const string POHODA_REPORT_X_PATH = "/ekasa/v1/reports/print/today";
        public const string POHODA_LAST_RECEIPT_PATH = "/ekasa/v1/receipts/print/last";
        public const string POHODA_CONNECTION_TEST_PATH = "/ekasa/v1/connection/test";
        public const string POHODA_SEND_OFFLINE_PATH = "/ekasa/v1/receipts/send/offline";
        public const string POHODA_OPEN_DRAWER_PATH = "/ekasa/v1/drawer/open";
        public const string RECEIPT_LINE_LENGTH_48_PATH = "PrintDefinitions/size_48";
        public const string RECEIPT_LINE_LENGTH_42_PATH = "PrintDefinitions/size_42";
        public const string RECEIPT_LINE_LENGTH_32_PATH = "PrintDefinitions/size_32";
        public const string SILICONLAB_DRIVER_NAME = "silabser";
        public const string SILICONLAB_DRIVER_PATH = "driver/CP210xVCPInstaller_x64.exe";
        public static string address = PROTOCOL + HOST + ":" + PORT.ToString() + "/";
        /// <summary>
        /// These paths all sit under CommonApplicationData\&lt;ProductName&gt;\pohoda. They are
        /// computed once, when Program is first touched, from the product name in the assembly
        /// attributes.
        /// </summary>
        public static string pohodaIniDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Application.ProductName + "\\pohoda\\config");
        public static string pohodaIniFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Application.ProductName + "\\pohoda\\config\\import.ini");
        public static string terminalPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Application.ProductName + "\\pohoda\\terminal");
        public static string terminalRequestPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Application.ProductName + "\\pohoda\\terminal\\data.xml");
        /// <summary>
        /// The terminal request and response files share the name data.xml and differ only by the
        /// Response subfolder.
        /// </summary>
        public static string terminalResponsePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Application.ProductName + "\\pohoda\\terminal\\Response\\data.xml");

        public static bool RESTART = false;
        public static bool serverEnabled = true;

        /// <summary>
        /// Starts a plain HTTP server on HOST and PORT with console logging, then keeps the calling
        /// thread busy until serverEnabled becomes false. Run it on its own thread, because it does
        /// not return while the server is active. When the flag clears, ThreadSafeStop is called,
        /// the loop ends and the using block disposes the server.
        /// </summary>
        public static void RestAPI()
        {
            try
            {
                using (var server = new Grapevine.Core.Server.RestServer())
                {
                    server.Host = HOST;
                    server.Port = PORT.ToString();
                    server.UseHttps = false;
                    server.LogToConsole().Start();

                    while (serverEnabled)
                    {
                        try
                        {
                            // The 10 ms sleep bounds how quickly a cleared flag is noticed.
                            System.Threading.Thread.Sleep(10);
                            if (!serverEnabled)
                            {
                                server.ThreadSafeStop();
                            }
                        }
                        catch (System.Threading.ThreadInterruptedException) { }
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors from construction, start or the loop are logged first, then shown to the
                // user.
                new ProgramLog(exc.Message, exc.Source, exc.StackTrace, LogType.ErrorLog);
                SQLDriver db = new SQLDriver();
                // The DeveloperMode setting decides whether the stack trace is shown; index 1 of
                // the returned value is compared with the text "true".
                var Devel = db.Get("DeveloperMode");
                if(Devel[1].Equals("true"))
                {
                    MessageBox.Show(exc.Message + "\n" + exc.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(exc.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// true writes a value named after the product, holding the executable path, under the
        /// current user's Run key, so Windows starts the program at that user's logon. false
        /// removes that value; the false argument means a missing value is not an error.
        /// </summary>
        public static void RunOnStartup(bool state)
        {
            var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (state)
            {
                key.SetValue(Application.ProductName, Application.ExecutablePath);
            }
            else
            {
                key.DeleteValue(Application.ProductName, false);
            }
            key.Close();
        }
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew = true;
            // createdNew is true only for the first process that creates this named mutex. The
            // using block keeps it for the whole message loop, so later launches see it taken.
            using (Mutex mutex = new Mutex(true, "Elio Rest Server", out createdNew))
            {
                if (createdNew)
                {
                    // Button captions are set to Slovak text before Register is called.
                    MessageBoxManager.OK = "OK";
                    MessageBoxManager.Yes = "Ano";
                    MessageBoxManager.No = "Nie";
                    MessageBoxManager.Ignore = "Ignorovať";
                    MessageBoxManager.Abort = "Zrušiť";
                    MessageBoxManager.Cancel = "Zatvoriť";
                    MessageBoxManager.Retry = "Zopakovať";
                    MessageBoxManager.Register();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The Main instance is not passed to Application.Run. The parameterless Run
                    // keeps the message loop going until Application.Exit, not until some window
                    // closes.
                    new Main();
                    Application.Run();
                }
                else
                {
                    // A second instance only shows this notice and ends.
                    MessageBox.Show("Aplikácia je už spustená", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            
        }
    }
}
