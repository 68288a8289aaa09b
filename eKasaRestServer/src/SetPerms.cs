using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace eKasaRestServer
{
    class SetPerms
    {
        // Skontroluje prava k databaze a ak chybaju, nastavi ich
        public static void ToDatabase()
        {
            // Access is added only when the check fails, so an existing correct ACL is left
            // untouched.
            if(!CheckIfDatabaseHasAccess())
            {
                GiveAccessToDatabase();
            }
        }

        // Skontroluje, ci sqlite databaza je iba readonly
        public static bool CheckIfDatabaseHasAccess()
        {
            SQLDriver driver = new SQLDriver();
            bool writeAllowed = false;
            bool writeDenied = false;

            FileSecurity fsec = File.GetAccessControl(driver.databasePath);
            if (fsec == null) return false;
            // Both explicit and inherited rules are read, keyed by SID rather than account name.
            AuthorizationRuleCollection rules = fsec.GetAccessRules(true, true, typeof(SecurityIdentifier));
            if (rules == null) return false;

            // Vztiahnutie prav ku suboru databazy
            foreach (FileSystemAccessRule rule in rules)
            {
                // A rule counts only when it carries every Write bit; a rule granting just part of
                // Write is ignored.
                if ((FileSystemRights.Write & rule.FileSystemRights) == FileSystemRights.Write)
                {
                    if (rule.AccessControlType == AccessControlType.Allow)
                    {
                        writeAllowed = true;
                    }
                    else if (rule.AccessControlType == AccessControlType.Deny)
                    {
                        writeDenied = true;
                    }
                }
            }

            // Ak je zapis povoleny a nie je zakazany, databaza je v poriadku, inak sa nastavuju prava
            if (writeAllowed == true && writeDenied == false)
            {
                return true;
            } 
            else
            {
                return false;
            }
        }

        // Nastavi databaze spravne prava
        public static bool GiveAccessToDatabase()
        {
            SQLDriver driver = new SQLDriver();

            try
            {
                var fsec = File.GetAccessControl(driver.databasePath);
                // The new rule grants FullControl to the local Users group, so every account on the
                // PC can write the shared database. It is added alongside existing rules, so an
                // existing Deny rule stays in place.
                var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                fsec.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(driver.databasePath, fsec);
            }
            catch (Exception ex)
            {
                new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);

                // Reading DeveloperMode goes through the same driver; index 1 is assumed to hold
                // the value column.
                if (driver.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(ex.Message + "\nStackTrace:\n" + ex.StackTrace, ex.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, ex.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Failure is reported by return value and a dialog; the exception does not
                // propagate.
                return false;
            }

            return true;
        }

    }
}
