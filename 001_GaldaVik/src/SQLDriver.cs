using GaldaVik.Properties;
using System;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace GaldaVik
{
    /// <summary>
    /// Owns the local settings database file: the constructor creates it when missing, and
    /// UpdateDatabase brings an existing file up to the current layout.
    /// </summary>
    class SQLDriver
    {
        public string databasePath;

        /// <summary>
        /// Only the file's existence is checked here. An existing file is brought up to date only
        /// when UpdateDatabase is called.
        /// </summary>
        public SQLDriver()
        {
            databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixletia Rest Server" + @"\data\database.db");
            if (!File.Exists(databasePath))
            {
                //databázový subor yatiaľ neexistuje
                this.CreateDatabase();
            }
        }

        /// <summary>
        /// Each step checks first and changes only what is absent, so running this again on an
        /// up-to-date file changes nothing. No transaction wraps the steps. If one throws, the rest
        /// are skipped and the earlier changes stay, so the next run resumes from the first missing
        /// item.
        /// </summary>
        public void UpdateDatabase()
        {
            SQLiteConnection db_connection;
            // New=False means this connection will not create a missing file. The constructor must
            // already have created it, or Open fails here.
            db_connection = new SQLiteConnection("Data Source=" + databasePath + @";Version=3;New=False;Compress=True;");
            // Open is outside the try, so a failure to open is not logged or shown here; it
            // propagates to the caller.
            db_connection.Open();
            try
            {
                SQLiteCommand checkServis = db_connection.CreateCommand();
                checkServis.CommandText = "SELECT COUNT(*) FROM environment WHERE name='Servis'";
                SQLiteDataReader myreader = checkServis.ExecuteReader();
                String count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                // COUNT(*) always returns one row, so count ends as a number. The setting is
                // inserted only when no row has that name; with duplicates already present nothing
                // is added.
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateServisScript();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkUseReverse = db_connection.CreateCommand();
                checkUseReverse.CommandText = "SELECT COUNT(*) FROM environment WHERE name='UseReverse'";
                myreader = checkUseReverse.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateUseReverseScript();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkUseLogo = db_connection.CreateCommand();
                checkUseLogo.CommandText = "SELECT COUNT(*) FROM environment WHERE name='UseLogo'";
                myreader = checkUseLogo.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateUseLogoScript();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkIUOnboarding = db_connection.CreateCommand();
                checkIUOnboarding.CommandText = "SELECT COUNT(*) FROM environment WHERE name='IUInitSetup'";
                myreader = checkIUOnboarding.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateIUFirstLoadScript();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkPayStr = db_connection.CreateCommand();
                checkPayStr.CommandText = "PRAGMA table_info(receipts)";
                myreader = checkPayStr.ExecuteReader();
                int value = myreader.GetOrdinal("Name");
                bool found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(value).Equals("paystr"))
                    {
                        found = true;
                    }
                }
                if(!found)
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdatePaymentsScript();
                    createCmd.ExecuteNonQuery();
                }

                // The earlier reader has been read to its end, so the column list is queried again
                // for the next check.
                SQLiteCommand checkChange = db_connection.CreateCommand();
                checkChange.CommandText = "PRAGMA table_info(receipts)";
                myreader = checkChange.ExecuteReader();
                value = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(value).Equals("change"))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateChangeScript();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkMRP = db_connection.CreateCommand();
                checkMRP.CommandText = "SELECT COUNT(*) FROM environment WHERE name='EnableMRP'";
                myreader = checkMRP.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateEnableMRP();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkERR = db_connection.CreateCommand();
                checkERR.CommandText = "SELECT COUNT(*) FROM environment WHERE name='EnableErrors'";
                myreader = checkERR.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateEnableErrors();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkROB = db_connection.CreateCommand();
                checkROB.CommandText = "SELECT COUNT(*) FROM environment WHERE name='SendErrors'";
                myreader = checkROB.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateSendErrors();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkTermialGet = db_connection.CreateCommand();
                checkTermialGet.CommandText = "SELECT COUNT(*) FROM environment WHERE name='TerminalGET'";
                myreader = checkTermialGet.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                // This is the one migration step and it runs only when exactly one TerminalGET row
                // exists. It depends on the script removing or renaming that row, otherwise it
                // repeats on every run.
                if (count.Equals("1"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateTerminal();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkItemsVouncher = db_connection.CreateCommand();
                checkItemsVouncher.CommandText = "PRAGMA table_info(items)";
                myreader = checkItemsVouncher.ExecuteReader();
                value = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(value).Equals("voucher"))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateItemsVoucher();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkPohodaPath = db_connection.CreateCommand();
                checkPohodaPath.CommandText = "SELECT COUNT(*) FROM environment WHERE name='PohodaPath'";
                myreader = checkPohodaPath.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    // The row checked is PohodaPath, but its script comes from UpdateTerminalv2.
                    // Keep the check name and the script that inserts it in step.
                    createCmd.CommandText = SQL.UpdateTerminalv2();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkVydajka = db_connection.CreateCommand();
                checkVydajka.CommandText = "SELECT COUNT(*) FROM environment WHERE name='VydajkaAuto'";
                myreader = checkVydajka.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                { 
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateVydajka();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkIco = db_connection.CreateCommand();
                checkIco.CommandText = "SELECT COUNT(*) FROM environment WHERE name='PohodaIco'";
                myreader = checkIco.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdatePohodaIco();
                    createCmd.ExecuteNonQuery();
                }

                // This checks a column of unsentreceipts, unlike the receipts and items checks
                // above.
                SQLiteCommand checkBlockID = db_connection.CreateCommand();
                checkBlockID.CommandText = "PRAGMA table_info(unsentreceipts)";
                myreader = checkBlockID.ExecuteReader();
                value = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(value).Equals("blockid"))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateUnsentreceiptsBlockID();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkStore = db_connection.CreateCommand();
                checkStore.CommandText = "SELECT COUNT(*) FROM environment WHERE name='EnableStore'";
                myreader = checkStore.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateStore();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkPohodaDb = db_connection.CreateCommand();
                checkPohodaDb.CommandText = "SELECT COUNT(*) FROM environment WHERE name='PohodaDbName'";
                myreader = checkPohodaDb.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdatePohodaDbName();
                    createCmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Building ProgramLog records the error. The dialog then shows the message and
                // stack trace, and the method carries on to close the connection.
                ProgramLog log = new ProgramLog(e.Message, e.Source, e.StackTrace);
                MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "ERROR",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Close is reached after a handled error as well, so the file is released for the next
            // run.
            db_connection.Close();

        }

        /// <summary>
        /// Creates the data folder and a new database file, then runs the full creation script
        /// against it.
        /// </summary>
        private void CreateDatabase()
        {
            // The folder comes from Application.ProductName, while databasePath uses a fixed
            // folder name. The two must name the same folder, or the file at databasePath has no
            // directory to be created in.
            String localstoragedir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.ProductName + @"\data");
            // CreateDirectory also makes any missing parent folders.
            if (!Directory.Exists(localstoragedir))
            {
                Directory.CreateDirectory(localstoragedir);
            }

            SQLiteConnection db_connection;
            // New=True lets Open create the file at databasePath.
            db_connection = new SQLiteConnection("Data Source=" + databasePath + @";Version=3;New=True;Compress=True;");

            //vytvorím si nový databazovy objekt
            try
            {
                //open database
                db_connection.Open();

                //vytvorím tabuľky
                var sqlCommand = db_connection.CreateCommand();
                // The whole schema goes in as one command. A failure partway can leave a file that
                // exists but is incomplete, and the constructor will then not call this method
                // again.
                sqlCommand.CommandText = SQL.CreateDatabaseScript();
                sqlCommand.ExecuteNonQuery();
            }
            //ak nastane chyba, vytvorím logy
            catch (Exception e)
            {
                ProgramLog log = new ProgramLog(e.Message, e.Source, e.StackTrace);

                MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "ERROR",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Close runs even when Open failed inside the try, since the exception was handled
            // above.
            db_connection.Close();
        }
    }
}
