/*
 * Creates unique temporary folders and fills them by running a bash script from the repository's
 * stubs folder. RepoRoot walks up from the test binary's base directory to the first directory
 * holding "stubs"; Issue uses it to find the script, passes the new folder, identifiers, password
 * and optional validity bounds, and waits for it to finish.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Temporary folders and the cash register files issued by stubs/ekasa/issue.sh.
    /// </summary>
    static class TestFiles
    {
        public const string Dic = "2020123456";
        public const string Dkp = "88820201234560001";
        public const string Password = "heslo";

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ekasa-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Issues identity.xml and authdata.xml into a new folder and returns it.
        /// </summary>
        public static string Issue(string dic = Dic, string dkp = Dkp, string notBefore = null, string notAfter = null)
        {
            string dir = NewFolder();
            // Null validity bounds join as empty text, so bash receives no argument for them.
            string args = string.Join(" ", Path.Combine(RepoRoot, "stubs/ekasa/issue.sh"), dir, dic, dkp, Password, notBefore, notAfter);
            using (Process p = Process.Start(new ProcessStartInfo("bash", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("issue.sh failed");
            }
            return dir;
        }
    }
}
