/*
 * Writes diagnostic entries to two text logs under the common application data folder, and
 * registers a REGEXP function for SQLite. Creating a ProgramLog does all the work. Its constructor
 * first makes sure the log folder and both files exist, then builds an entry and appends it to the
 * error log or the request log depending on the LogType. Both entry builders gather the same
 * header before the caller's three strings: time, corporate name from the PrireTia driver, product
 * version, machine, user and OS details from WMI. After an error entry, a stored setting decides
 * whether the whole error log is uploaded over FTP.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Net;
using PrireTia;

namespace eKasaRestServer
{
    class ProgramLog
    {
        /// <summary>
        /// All three paths are fixed when the class is first used, built from the common
        /// application data folder and Application.ProductName. Both file paths sit inside
        /// logFileDir, which CheckLogFiles relies on.
        /// </summary>
        public static string logFileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.ProductName+ @"\logs");
        public static string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.ProductName + @"\logs\errordata.log");
        public static string requestlogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.ProductName + @"\logs\requestdata.log");
        /// <summary>
        /// The three strings mean different things by type: for ErrorLog they are name, info and
        /// stack trace, and for RequestLog they become IP, date and request data. Any other LogType
        /// only creates the files.
        /// </summary>
        public ProgramLog(string caption,string code,string stacktrace, LogType type = LogType.ErrorLog)
        {
            CheckLogFiles();
            SQLDriver sql = new SQLDriver();
            try
            {
                if (type == LogType.ErrorLog)
                {
                    File.AppendAllText(logFilePath, AppendErrorLog(caption, code, stacktrace));
                    // The setting row is read at index 1 and compared to the exact lowercase
                    // "true", so "True" or "1" leaves uploading off. The upload runs after the
                    // append, so the new entry is included in the sent file.
                    if (sql.Get("SendErrors")[1].Equals("true"))
                    {
                        UploadToFtp();
                    }
                }
                    
                else if (type == LogType.RequestLog)
                {   
                    File.AppendAllText(requestlogFilePath, AppendRequestLog(caption, code, stacktrace ));
                }
                    
            }
            catch (Exception ex)
            {
                // A failure while appending is shown to the user instead of being rethrown. With
                // DeveloperMode set to "true", the stack trace is added to the message.
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            

        }
        /// <summary>
        /// Queries WMI for the operating system and returns "Caption - OSArchitecture". If several
        /// objects come back the last one wins, and if none do the result is an empty string.
        /// </summary>
        public static string OSInfo()
        {
            string osInfo = string.Empty;

            using (var osInfoSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            {
                ManagementObjectCollection information = osInfoSearcher.Get();

                if (information != null)
                {
                    foreach (ManagementObject o in information)
                    {
                        osInfo = o["Caption"] + " - " + o["OSArchitecture"];
                    }
                }

                // Two caption fragments are rewritten to shorter release names, and any other
                // caption passes through unchanged.
                osInfo = osInfo.Replace("NT 5.1.2600", "XP");
                osInfo = osInfo.Replace("NT 5.2.3790", "Server 2003");

                return osInfo;
            }
        }
        private string AppendErrorLog(string caption, string code, string stacktrace)
        {
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                stringBuilder.Append("\r\nLog Entry: ");
                // Time and date use the current culture's long formats, so the entry header varies
                // with regional settings.
                stringBuilder.AppendLine($"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}");

                stringBuilder.AppendLine("Info");
                try
                {
                    // A fresh driver is initialised just to read the corporate name. Any failure
                    // there is caught, so the entry is still written with "Name: NULL".
                    PrireTiaDriver prireTiaDriver = new PrireTiaDriver();
                    prireTiaDriver.Init(false, false);
                    var identity = prireTiaDriver.EKasaDriver.GetIdentityData();
                    stringBuilder.AppendLine($" Name: {identity.getCorporateBodyFullName()}");
                }
                catch (Exception)
                {
                    stringBuilder.AppendLine(" Name: NULL");
                }
                
                stringBuilder.AppendLine($" Version: {Application.ProductVersion}");
                stringBuilder.AppendLine($" Machine: {Environment.MachineName}");
                stringBuilder.AppendLine($" User: {Environment.UserName}");

                stringBuilder.AppendLine(" OS Info");
                stringBuilder.AppendLine($"  OS: {Environment.OSVersion}");
                stringBuilder.AppendLine($"  Specific: {OSInfo()}");

                stringBuilder.AppendLine("Error Data");
                stringBuilder.AppendLine($" Name: {caption}");
                stringBuilder.AppendLine($" Info: {code}");
                stringBuilder.AppendLine($" StackTrace:{Environment.NewLine} {stacktrace}");

                // The dashed line plus an extra AppendLine of a newline leave blank lines between
                // entries.
                stringBuilder.AppendLine("------------------------------------------------------------------------------");
                stringBuilder.AppendLine(Environment.NewLine);
                // StopDevice is called on both the normal and the failing path before returning.
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return stringBuilder.ToString();
            }
            catch (Exception)
            {
                PrireTia.PrireTia.ChduDriver.StopDevice();
                // On failure, the marker line and the error data go into the file, so the log call
                // still succeeds.
                return $"\nERROR WHILE WRITING STACK TRACE{Environment.NewLine} Name: {caption}{Environment.NewLine} Info: {code}{Environment.NewLine} StackTrace:{Environment.NewLine} {stacktrace}";
            }
        }
        /// <summary>
        /// Builds the same header as AppendErrorLog but labels the caller's strings as IP, Date and
        /// Data. The constructor passes them in that order.
        /// </summary>
        private string AppendRequestLog(string caption, string code, string stacktrace)
        {
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                stringBuilder.Append("\r\nLog Entry: ");
                stringBuilder.AppendLine($"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}");

                stringBuilder.AppendLine("Info");
                try
                {
                    PrireTiaDriver prireTiaDriver = new PrireTiaDriver();
                    prireTiaDriver.Init(false, false);
                    var identity = prireTiaDriver.EKasaDriver.GetIdentityData();
                    stringBuilder.AppendLine($" Name: {identity.getCorporateBodyFullName()}");
                }
                catch (Exception)
                {
                    stringBuilder.AppendLine(" Name: NULL");
                }

                stringBuilder.AppendLine($" Version: {Application.ProductVersion}");
                stringBuilder.AppendLine($" Machine: {Environment.MachineName}");
                stringBuilder.AppendLine($" User: {Environment.UserName}");

                stringBuilder.AppendLine(" OS Info");
                stringBuilder.AppendLine($"  OS: {Environment.OSVersion}");
                stringBuilder.AppendLine($"  Specific: {OSInfo()}");

                stringBuilder.AppendLine("Request Data");
                stringBuilder.AppendLine($" IP: {caption}");
                stringBuilder.AppendLine($" Date: {code}");
                stringBuilder.AppendLine($" Data{Environment.NewLine} {stacktrace}");
                

                stringBuilder.AppendLine("------------------------------------------------------------------------------");
                stringBuilder.AppendLine(Environment.NewLine);
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return stringBuilder.ToString();
            }
            catch (Exception)
            {
                PrireTia.PrireTia.ChduDriver.StopDevice();
                // The fallback text keeps the request data even when the header could not be
                // built.
                return $"\nERROR WHILE WRITING REQUEST{Environment.NewLine} IP: {caption}{Environment.NewLine} Date: {code}{Environment.NewLine} Data{Environment.NewLine} {stacktrace}";
            }
        }

        private void UploadToFtp()
        {
            try
            {
                // Failures anywhere in driver setup, identity lookup or the upload are caught and
                // ignored, so this method does not throw to the constructor. StopDevice still runs
                // afterwards.
                PrireTiaDriver prireTiaDriver = new PrireTiaDriver();
                prireTiaDriver.Init(false, false);
                var identity = prireTiaDriver.EKasaDriver.GetIdentityData();

                using (WebClient client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(Program.FTP_USER, Program.FTP_PASS);
                    char[] exceptionChar = new char[] { ' ', ';', ',', '.' };
                    // Spaces, semicolons, commas and dots in the corporate name each become '-',
                    // so the remote file name is one token. For example "Shop s.r.o." gives
                    // "error-Shop-s-r-o-.log". The whole local error log is sent each time,
                    // replacing the previous upload for that name.
                    // The environment variable LOG_FTP_URL points the upload at another server.
                    string folder = Environment.GetEnvironmentVariable("LOG_FTP_URL") ?? "ftp://ftp.vendor.example/assets/EvleVex/logs/";
                    client.UploadFile(folder + "error-" + exceptionChar.Aggregate(identity.getCorporateBodyFullName(), (name, c) => name.Replace(c, '-')) + ".log", WebRequestMethods.Ftp.UploadFile, logFilePath);
                }
            }
            catch (Exception)
            {
                
            }
            PrireTia.PrireTia.ChduDriver.StopDevice();
        }

        /// <summary>
        /// Ensures the folder and both log files exist without touching existing content. For
        /// example, if the folder exists but errordata.log is missing, only that file is created.
        /// If the folder is missing, it is created along with any parent folders, and then both
        /// files are created. Each File.Create stream is closed at once so later appends can open
        /// the file.
        /// </summary>
        public static void CheckLogFiles()
        {
            if (Directory.Exists(logFileDir))
            {
                if (!File.Exists(requestlogFilePath))
                {
                    File.Create(requestlogFilePath).Close();
                }
                if (!File.Exists(logFilePath))
                {
                    File.Create(logFilePath).Close();
                }
            }
            else
            { 
                Directory.CreateDirectory(logFileDir);

                if (!File.Exists(requestlogFilePath))
                {
                    File.Create(requestlogFilePath).Close();
                }
                if (!File.Exists(logFilePath))
                {
                    File.Create(logFilePath).Close();
                }
            }
        }
    }

    /// <summary>
    /// Registered as a two-argument scalar so SQL such as name REGEXP '^A' works. SQLite calls it
    /// as regexp(pattern, value), so args[0] is the pattern and args[1] is the text.
    /// </summary>
    [SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class RegExSQLiteFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // Null arguments convert to empty strings. The match uses default Regex options, so it
            // is case-sensitive and unanchored unless the pattern itself anchors it.
            return Regex.IsMatch(Convert.ToString(args[1]), Convert.ToString(args[0]));
        }
    }
}
