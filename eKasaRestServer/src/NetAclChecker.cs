/*
 * Makes sure an HTTP URL reservation exists for the given address by asking netsh whether it is
 * already listed, and adding it through an elevated netsh call if it is not. PrepareNetSh runs
 * CheckPort first and calls AddAddress only when that check fails. Both methods pass the address
 * through IsSafeArgument before building the netsh command line. If netsh cannot be started, the
 * error is logged and shown in a message box, with the stack trace only when the DeveloperMode
 * setting is "true". CheckPort also shuts the application down in that case.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace eKasaRestServer
{
    class NetAclChecker
    {
        /// <summary>
        /// Make sure the address is reserved in the OS, adding the reservation if it is missing
        /// </summary>
        public static void PrepareNetSh(string address)
        {
            // CheckPort also returns false for an address that IsSafeArgument rejects, but
            // AddAddress rejects that same address, so no netsh command runs.
            if (!CheckPort(address, Environment.UserDomainName, Environment.UserName))
            {
                AddAddress(address, Environment.UserDomainName, Environment.UserName);
            }
        }

        /// <summary>
        /// Add new Address:Port for all useres on the PC
        /// </summary>
        public static bool AddAddress(string address, string domain, string user)
        {
            if (!IsSafeArgument(address))
            {
                return false;
            }

            // The reservation is granted to the Users group, which lets any local user listen on
            // this URL.
            string arguments = string.Format("http add urlacl url={0} user=Users", address);

            var psi = new ProcessStartInfo("netsh", arguments);
            // With UseShellExecute set to true, the "runas" verb brings up the elevation prompt,
            // because adding a urlacl entry needs administrator rights.
            psi.Verb = "runas";
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = true;

            try
            {
                // The method waits for netsh to exit, so the reservation command has finished by
                // the time it returns true.
                using (Process process = Process.Start(psi))
                    process.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception err)
            {
                // A Win32Exception here includes the case where the user declines the elevation
                // prompt.
                new ProgramLog(err.Message, err.Source, err.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                // Element 1 of the DeveloperMode row decides whether the error code and stack
                // trace are shown.
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(err.Message + "\nCode: " + err.ErrorCode + "\nStackTrace:\n" + err.StackTrace, err.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(err.Message, err.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check, if a specific the right has already been added to the OS
        /// </summary>
        public static bool CheckPort(string address, string domain, string user)
        {
            if (!IsSafeArgument(address))
            {
                return false;
            }

            string arguments = "http show urlacl url=" + address;
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "netsh.exe";
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Redirecting standard output requires UseShellExecute to be false.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                try
                {
                    process.Start();
                }
                catch (System.ComponentModel.Win32Exception err)
                {
                    new ProgramLog(err.Message, err.Source, err.StackTrace, LogType.ErrorLog);
                    SQLDriver sql = new SQLDriver();
                    if (sql.Get("DeveloperMode")[1].Equals("true"))
                    {

                        MessageBox.Show(err.Message + "\nCode: " + err.ErrorCode + "\nStakTrace:\n" + err.StackTrace, err.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(err.Message, err.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // This check runs before the server starts, so failing to run netsh ends the
                    // whole program.
                    Application.Exit();
                    Environment.Exit(1);
                }
                // Output is read to the end before WaitForExit so that a full output pipe cannot
                // block netsh.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The check passes only when the output contains both the address text and
                // "Listen: Yes".
                if (output.Contains(address)
                  && output.Contains("Listen: Yes"))
                {
                    return true;
                }
                return false;
            }
        }

        private static bool IsSafeArgument(string value)
        {
            // Spaces, tabs, quotes and line breaks are refused because they would split or break
            // the single netsh argument string.
            return value == null || value.IndexOfAny(new[] { ' ', '\t', '"', '\r', '\n' }) < 0;
        }

    }
}
