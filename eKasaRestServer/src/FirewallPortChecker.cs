/*
 * Checks with netsh whether a firewall rule with a fixed name exists and, if it does not, adds an
 * inbound allow rule for the stored TCP port. setPort has to be called before Run, or the rule is
 * added for port 0. CheckIfPortIsEnabled runs netsh hidden and reads its output, while EnablePort
 * starts netsh through the shell with the runas verb, so Windows asks for elevation. If either
 * process cannot be started, the error is logged, shown in a message box and reported as false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace eKasaRestServer
{
    /// <summary>
    /// Ensures an inbound TCP rule named IxletiaRestService exists for the server port.
    /// </summary>
    internal class FirewallPortChecker
    {
        /// <summary>
        /// Holds 0 until setPort is called.
        /// </summary>
        private ushort _port;

        public void setPort(int port)
        {
            // The cast does not check its range: 70000 wraps to 4464 (70000 − 65536).
            _port = (ushort)port;
        }

        public void Run()
        {
            // EnablePort's result is not used, so Run gives no sign of failure.
            if (!CheckIfPortIsEnabled())
            {
                EnablePort();
            }
        }

        /// <summary>
        /// Only the rule name is matched, so an existing rule for a different port still counts as
        /// enabled.
        /// </summary>
        public bool CheckIfPortIsEnabled()
        {
            // Lists the advanced firewall rule of that name, as EnablePort adds it; it only counts
            // as enabled if the name appears in the output.
            string arguments = @"advfirewall firewall show rule name=IxletiaRestService";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "netsh.exe";
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // UseShellExecute must be false to redirect standard output.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;

                try
                {
                    process.Start();
                }
                catch (Exception error)
                {
                    new ProgramLog(error.Message, error.Source, error.StackTrace, LogType.ErrorLog);
                    SQLDriver Driver = new SQLDriver();

                    if (Driver.Get("DeveloperMode")[1].Equals("true"))
                    {
                        System.Windows.Forms.MessageBox.Show(error.Message + "\nStackTrace:\n" + error.StackTrace, error.GetType().ToString(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(error.Message, error.GetType().ToString(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }

                    return false;
                }

                // Output is read to the end before WaitForExit, so netsh cannot block on a full
                // output buffer while this waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (output.Contains("IxletiaRestService"))
                {
                    return true;
                }

                return false;
            }
        }
        
        public bool EnablePort()
        {
            string arg = $"advfirewall firewall add rule name=IxletiaRestService dir=in action=allow protocol=TCP localport={_port}";

            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arg);
            // The runas verb takes effect only with UseShellExecute true; if the elevation prompt
            // is declined, Process.Start throws and the catch returns false.
            startInfo.Verb = "runas";
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = true;

            try
            {
                // Waits for netsh to exit but does not read its exit code, so true means only that
                // the process ran.
                using (Process proc = Process.Start(startInfo))
                    proc.WaitForExit();
            }
            catch (Exception error)
            {
                new ProgramLog(error.Message, error.Source, error.StackTrace, LogType.ErrorLog);
                SQLDriver Driver = new SQLDriver();

                if (Driver.Get("DeveloperMode")[1].Equals("true"))
                {
                    System.Windows.Forms.MessageBox.Show(error.Message + "\nStackTrace:\n" + error.StackTrace, error.GetType().ToString(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(error.Message, error.GetType().ToString(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }

                return false;
            }
            
            return true;
        }
    }
}
