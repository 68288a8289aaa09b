/*
 * Reports whether the driver named by Program.SILICONLAB_DRIVER_NAME is registered as a Windows
 * system driver with status OK, and launches the installer at Program.SILICONLAB_DRIVER_PATH
 * through the shell. If the launch fails, it is logged and shown in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.Diagnostics;

namespace eKasaRestServer
{
    class DriverCheck
    {
        public static bool CheckDriverStatus()
        {
            //because we are using the service installed on the system so we check there is driver in the system

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Win32_SystemDriver")
            {
                Condition = "Name = '" + Program.SILICONLAB_DRIVER_NAME + "'"
            });

            // Get runs the WMI query here.
            var drivers = searcher.Get();

            if (drivers.Count > 0)
            {
                // Only the first match is examined if several drivers share the name.
                var driver = drivers.OfType<ManagementObject>().FirstOrDefault();

                // Any status other than exactly "OK", such as "Degraded", yields false.
                if (driver.GetPropertyValue("Status").ToString().Equals("OK"))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            else
            {
                return false;
            }
        }

        public static void InstallDriver()
        {


            try
            {
                Process proc = new Process();
                proc.StartInfo.UseShellExecute = true;
                // When BaseDirectory ends with a separator, GetDirectoryName only drops it, so the
                // path resolves inside the application folder.
                proc.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), Program.SILICONLAB_DRIVER_PATH);
                // Start does not wait for the installer, so an immediate status check can still
                // return false.
                proc.Start();
            }
            catch (Exception ex)
            {
                SQLDriver sql = new SQLDriver();
                var developerMode = sql.Get("DeveloperMode");
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);

                // Only the exact string "true" adds the stack trace to the message.
                if (developerMode[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + System.Environment.NewLine + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
