/*
 * Keeps the application's SQLite database: it creates the file on first use, brings older files up
 * to the current schema, and reads and writes settings, receipts, receipt items and a queue of
 * unsent receipts. The constructor fixes the database path and runs the creation script only when
 * no file exists there. UpdateDatabase is a separate call that adds missing settings rows and
 * columns, one check at a time. The data methods go through Execute and Query, which open a new
 * connection for each statement and bind values as @p0, @p1 and so on through CreateCommand.
 * Receipts, their items and the unsent queue share one id, returned by InsertReceipt.
 */
using GaldaVik.Properties;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace eKasaRestServer
{
    class SQLDriver
    {
        /// <summary>
        /// Full path of the database file, set once by the constructor and used by every connection
        /// string in the class.
        /// </summary>
        public string databasePath;

        public SQLDriver()
        {
            // The file sits in a data subfolder of the machine-wide application data folder, so
            // all users of the computer share one database.
            databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixletia Rest Server" + @"\data\database.db");
            // An existing file is only opened later, never recreated here; bringing its schema up
            // to date is left to UpdateDatabase.
            if (!File.Exists(databasePath))
            {
                //databázový subor yatiaľ neexistuje
                this.CreateDatabase();
            }
        }

        /// <summary>
        /// Runs a fixed list of checks, each adding one setting or one column only when it is
        /// absent, so calling it again on an up-to-date file changes nothing.
        /// </summary>
        public void UpdateDatabase()
        {
            SQLiteConnection db_connection;
            // New=False opens the existing file; the constructor has already made sure it exists.
            db_connection = new SQLiteConnection("Data Source=" + databasePath + @";Version=3;New=False;Compress=True;");
            db_connection.Open();
            // Any failing check ends the rest of the list; the error is logged and shown, and the
            // connection is still closed afterwards.
            try
            {
                SQLiteCommand checkServis = db_connection.CreateCommand();
                // COUNT(*) always yields exactly one row, so the loop sets count to "0" when the
                // setting is missing and to the number of matching rows otherwise.
                checkServis.CommandText = "SELECT COUNT(*) FROM environment WHERE name='Servis'";
                SQLiteDataReader myreader = checkServis.ExecuteReader();
                String count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                // The comparison is on text, so the script runs only when no row has this name;
                // two duplicate rows give "2" and also skip it.
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateServisScript();
                    // Each script runs without a surrounding transaction, so a later failure does
                    // not undo settings already added by earlier checks.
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
                // The position of the name field is looked up once before reading, then used for
                // every row.
                int nameColumn = myreader.GetOrdinal("Name");
                bool found = false;
                while (myreader.Read())
                {
                    // The match is exact and case-sensitive; the column is added only when no
                    // existing column is called paystr.
                    if (myreader.GetString(nameColumn).Equals("paystr"))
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

                // The same column check repeats for change; it reads the table info again, since
                // the previous reader has already been read to its end.
                SQLiteCommand checkChange = db_connection.CreateCommand();
                checkChange.CommandText = "PRAGMA table_info(receipts)";
                myreader = checkChange.ExecuteReader();
                nameColumn = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(nameColumn).Equals("change"))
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

                SQLiteCommand checkEnableErrors = db_connection.CreateCommand();
                checkEnableErrors.CommandText = "SELECT COUNT(*) FROM environment WHERE name='EnableErrors'";
                myreader = checkEnableErrors.ExecuteReader();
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

                SQLiteCommand checkSendErrors = db_connection.CreateCommand();
                checkSendErrors.CommandText = "SELECT COUNT(*) FROM environment WHERE name='SendErrors'";
                myreader = checkSendErrors.ExecuteReader();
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

                SQLiteCommand checkTerminalGet = db_connection.CreateCommand();
                checkTerminalGet.CommandText = "SELECT COUNT(*) FROM environment WHERE name='TerminalGET'";
                myreader = checkTerminalGet.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                // Unlike the other setting checks, this script runs when exactly one TerminalGET
                // row is present, not when it is missing.
                if (count.Equals("1"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateTerminal();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkItemsVoucher = db_connection.CreateCommand();
                checkItemsVoucher.CommandText = "PRAGMA table_info(items)";
                myreader = checkItemsVoucher.ExecuteReader();
                nameColumn = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(nameColumn).Equals("voucher"))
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
                    // The presence of PohodaPath decides whether this script runs.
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

                SQLiteCommand checkPohodaIco = db_connection.CreateCommand();
                checkPohodaIco.CommandText = "SELECT COUNT(*) FROM environment WHERE name='PohodaIco'";
                myreader = checkPohodaIco.ExecuteReader();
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

                SQLiteCommand checkBlockID = db_connection.CreateCommand();
                // The next two checks look at the unsentreceipts table rather than receipts,
                // adding blockid and then attempt when absent.
                checkBlockID.CommandText = "PRAGMA table_info(unsentreceipts)";
                myreader = checkBlockID.ExecuteReader();
                nameColumn = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(nameColumn).Equals("blockid"))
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

                SQLiteCommand checkAttempt = db_connection.CreateCommand();
                checkAttempt.CommandText = "PRAGMA table_info(unsentreceipts)";
                myreader = checkAttempt.ExecuteReader();
                nameColumn = myreader.GetOrdinal("Name");
                found = false;
                while (myreader.Read())
                {
                    if (myreader.GetString(nameColumn).Equals("attempt"))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateUnsentreceiptsAttempt();
                    createCmd.ExecuteNonQuery();
                }

                SQLiteCommand checkStore = db_connection.CreateCommand();
                // The remaining checks follow the same pattern, each adding its setting row when
                // none exists.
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

                SQLiteCommand checkNexoLogin = db_connection.CreateCommand();
                checkNexoLogin.CommandText = "SELECT COUNT(*) FROM environment WHERE name='NexoUser'";
                myreader = checkNexoLogin.ExecuteReader();
                count = string.Empty;
                while (myreader.Read())
                {
                    count = myreader[0].ToString();
                }
                if (count.Equals("0"))
                {
                    var createCmd = db_connection.CreateCommand();
                    createCmd.CommandText = SQL.UpdateNexoLogin();
                    createCmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                new ProgramLog(e.Message, e.Source, e.StackTrace);
                MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "ERROR",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Closing happens after the catch, so the connection is released on both success and
            // failure.
            db_connection.Close();

        }

        /// <summary>
        /// Opens a new connection to the existing file; the caller owns it and must close or
        /// dispose it.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteConnection db_connection = new SQLiteConnection("Data Source=" + databasePath + @";Version=3;New=False;Compress=True;");
            db_connection.Open();
            return db_connection;
        }

        /// <summary>
        /// Runs a command whose values are bound as @p0, @p1, ... in order. Returns the last
        /// inserted row id.
        /// </summary>
        private long Execute(string sql, params object[] values)
        {
            // Each call uses its own connection, disposed at the end of the using block, so no
            // connection stays open between calls.
            using (SQLiteConnection db_connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(db_connection, sql, values))
            {
                command.ExecuteNonQuery();
                // The row id comes from this connection alone, so it is the id of the row just
                // inserted; a statement that inserts nothing returns 0 on this new connection.
                return db_connection.LastInsertRowId;
            }
        }

        /// <summary>
        /// Returns the rows of a query as text; NULL becomes an empty string.
        /// </summary>
        private string[,] Query(string sql, params object[] values)
        {
            // The connection, command and reader are all disposed once the array has been built.
            using (SQLiteConnection db_connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(db_connection, sql, values))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                // Rows are first collected into a list, because the number of rows is unknown
                // until the reader is done.
                var rows = new List<string[]>();
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        // Every value becomes text through Convert.ToString, so numbers and text
                        // read back alike, and a NULL becomes an empty string.
                        row[i] = reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i));
                    }
                    rows.Add(row);
                }

                // FieldCount is known even when no row was read, so an empty result has the shape
                // [0, columns]; for two rows of three columns the result is [2, 3].
                string[,] result = new string[rows.Count, reader.FieldCount];
                for (int r = 0; r < rows.Count; r++)
                {
                    for (int c = 0; c < reader.FieldCount; c++)
                    {
                        result[r, c] = rows[r][c];
                    }
                }
                return result;
            }
        }

        private static SQLiteCommand CreateCommand(SQLiteConnection db_connection, string sql, object[] values)
        {
            SQLiteCommand command = db_connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // A C# null is turned into DBNull.Value so that it reaches SQLite as NULL; for
                // example, values ("a", null) bind @p0 = 'a' and @p1 = NULL.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// Returns { value, enabled } of a setting. A missing setting, NULL or any error gives empty
        /// strings, so callers may index the result without checks, also inside catch blocks.
        /// </summary>
        public string[] Get(string name)
        {
            try
            {
                // When several rows share the name, ORDER BY id LIMIT 1 picks the one with the
                // lowest id.
                string[,] rows = Query("SELECT value, enabled FROM environment WHERE name = @p0 ORDER BY id LIMIT 1", name);
                if (rows.GetLength(0) > 0)
                {
                    return new string[] { rows[0, 0], rows[0, 1] };
                }
            }
            catch (Exception)
            {
            }
            // This is reached both when no row matches and when the query throws, since the catch
            // ignores the error.
            return new string[] { string.Empty, string.Empty };
        }

        /// <summary>
        /// A null value or enabled leaves that column as it is.
        /// </summary>
        public void Update(string name, string value, string enabled)
        {
            // COALESCE keeps the old value when its parameter is NULL; for example, Update("X",
            // null, "true") changes only enabled, and a name with no row changes nothing without
            // an error.
            Execute("UPDATE environment SET value = COALESCE(@p1, value), enabled = COALESCE(@p2, enabled) WHERE name = @p0", name, value, enabled);
        }

        /// <summary>
        /// Keys are receipts columns. The date is set here as dd.MM.yyyy HH:mm:ss. Returns the new id.
        /// </summary>
        public string InsertReceipt(Dictionary<string, string> data)
        {
            // date is appended after the dictionary keys, so its value must also be added last;
            // the keys and values of one dictionary are listed in the same order.
            var columns = new List<string>(data.Keys) { "date" };
            var values = new List<object>();
            foreach (string value in data.Values)
            {
                // A null value is stored as an empty string, not as NULL.
                values.Add(value ?? string.Empty);
            }
            values.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));

            // Column names are built into the SQL text in single quotes, while the values go in as
            // parameters; for {amount: "5", uid: null} this gives ('amount','uid','date') VALUES
            // (@p0,@p1,@p2) bound to "5", "" and the current time.
            string names = "'" + string.Join("','", columns) + "'";
            string parameters = string.Join(",", Enumerable.Range(0, columns.Count).Select(i => "@p" + i));
            // The new receipt's row id is returned as text, so callers can pass it on as the
            // receiptid of its items and the id of its queue row.
            return Execute("INSERT INTO receipts (" + names + ") VALUES (" + parameters + ")", values.ToArray()).ToString();
        }

        /// <summary>
        /// Item columns as XmlHandler.items holds them: 0 name, 2 quantity, 3 VAT rate, 4 unit
        /// price, 5 price, 6 reference receipt, 7 unit, 8 voucher.
        /// </summary>
        public void InsertReceiptItems(string[,] items, string receiptId)
        {
            // One INSERT runs per item row, each on its own connection and without a shared
            // transaction; an empty array inserts nothing.
            for (int i = 0; i < items.GetLength(0); i++)
            {
                // The parameters follow the column list, not the array order: mj takes index 7,
                // unitprice 4, price 5, vatrate 3, quantity 2, refid 6 and voucher 8.
                Execute("INSERT INTO items ('receiptid','name','mj','unitprice','price','vatrate','quantity','refid','voucher') VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                    receiptId, items[i, 0], items[i, 7], items[i, 4], items[i, 5], items[i, 3], items[i, 2], items[i, 6], items[i, 8]);
            }
        }

        /// <summary>
        /// The queue row takes the receipt's id, so both tables share it.
        /// </summary>
        public void InsertIntoUnsendReceits(string id, string date, string uid, string state, string blockId)
        {
            // Each new queue row starts with print set to 'false'; attempt is not written here.
            Execute("INSERT INTO unsentreceipts ('id','date','uid','state','print','blockid') VALUES (@p0,@p1,@p2,@p3,'false',@p4)", id, date, uid, state, blockId);
        }

        /// <summary>
        /// Columns: 0 id, 1 date, 2 uid, 3 state, 4 print, 5 blockid.
        /// </summary>
        public string[,] GetAllUnsentReceipts()
        {
            // Ordered by id, so the queue is read in the order the receipts were inserted.
            return Query("SELECT id, date, uid, state, print, blockid FROM unsentreceipts ORDER BY id");
        }

        /// <summary>
        /// Returns the attempt as text; "0" when the id is not in the queue, and an empty string
        /// when the row exists but attempt is NULL.
        /// </summary>
        public string GetUnsentReceiptsAttempt(string id)
        {
            string[,] rows = Query("SELECT attempt FROM unsentreceipts WHERE id = @p0", id);
            return rows.GetLength(0) > 0 ? rows[0, 0] : "0";
        }

        /// <summary>
        /// The int is bound as a number, while GetUnsentReceiptsAttempt reads it back as text.
        /// </summary>
        public void UpdateUnsentReceiptsAttempt(string id, int attempt)
        {
            Execute("UPDATE unsentreceipts SET attempt = @p1 WHERE id = @p0", id, attempt);
        }

        public void UpdateSentOfflineToOnlineReceipt(string id, string uid)
        {
            // Stores the new uid and marks the receipt's mod as ONLINE; a null uid is stored as an
            // empty string.
            Execute("UPDATE receipts SET uid = @p1, mod = 'ONLINE' WHERE id = @p0", id, uid ?? string.Empty);
        }

        /// <summary>
        /// Removes only the queue row; the receipt itself stays in receipts.
        /// </summary>
        public void DeleteUnsendReceipt(string id)
        {
            Execute("DELETE FROM unsentreceipts WHERE id = @p0", id);
        }

        public void UpdatePrintToAllUnsendReceipts()
        {
            // No WHERE clause, so every row in the queue is marked, whatever its state.
            Execute("UPDATE unsentreceipts SET print = 'true'");
        }

        /// <summary>
        /// Writes the receipts table with a header line, values joined by the separator.
        /// </summary>
        public void ExportDatabase(string separator, string path)
        {
            using (SQLiteConnection db_connection = OpenConnection())
            using (SQLiteCommand command = CreateCommand(db_connection, "SELECT * FROM receipts ORDER BY id", new object[0]))
            using (SQLiteDataReader reader = command.ExecuteReader())
            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                // Column names can be read before the first Read call, so the header is written
                // even when the table has no rows.
                string[] row = new string[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.GetName(i);
                }
                // Values are joined as they are, with no quoting, by the given separator.
                writer.WriteLine(string.Join(separator, row));

                // The same row array is refilled for each record, since every record has the same
                // number of columns.
                while (reader.Read())
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i));
                    }
                    writer.WriteLine(string.Join(separator, row));
                }
            }
        }

        /// <summary>
        /// condition is the rest of the statement after WHERE. Returns "" when no row matches.
        /// </summary>
        public string GetReceiptId(string condition)
        {
            // The condition is placed directly into the SQL text, so it must be a complete, valid
            // expression; only the first matching row's id is returned.
            string[,] rows = Query("SELECT id FROM receipts WHERE " + condition);
            return rows.GetLength(0) > 0 ? rows[0, 0] : string.Empty;
        }

        /// <summary>
        /// Columns: 0 id, 1 uid, 2 amount, 3 receiptnumber, 4 intreceiptnumber, 5 date, 6 mod,
        /// 7 paycard, 8 paycash, 9 rounding, 10 receipttype, 11 paystr, 12 invoicenumber,
        /// 13 taxbasebasic, 14 taxbasereduced, 15 basicvatamount, 16 reducedvatamount,
        /// 17 taxfreeamount, 18 change.
        /// </summary>
        public string[,] GetReceiptsByDate(string condition)
        {
            // The WHERE condition is appended as text, then ORDER BY id; the column order here
            // fixes the indexes listed above.
            return Query("SELECT id, uid, amount, receiptnumber, intreceiptnumber, date, mod, paycard, paycash, rounding, receipttype, paystr, invoicenumber, " +
                         "taxbasebasic, taxbasereduced, basicvatamount, reducedvatamount, taxfreeamount, change FROM receipts WHERE " + condition + " ORDER BY id");
        }

        /// <summary>
        /// Makes the data folder when needed, then creates the file and runs the creation script
        /// over one connection.
        /// </summary>
        private void CreateDatabase()
        {
            // The folder name is taken from Application.ProductName; CreateDirectory also makes
            // any missing parent folders.
            String localstoragedir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.ProductName + @"\data");
            if (!Directory.Exists(localstoragedir))
            {
                Directory.CreateDirectory(localstoragedir);
            }

            SQLiteConnection db_connection;
            // New=True creates a new database file at databasePath.
            db_connection = new SQLiteConnection("Data Source=" + databasePath + @";Version=3;New=True;Compress=True;");

            //vytvorím si nový databazovy objekt
            try
            {
                //open database
                db_connection.Open();

                //vytvorím tabuľky
                var sqlCommand = db_connection.CreateCommand();
                // The whole creation script runs as one command text.
                sqlCommand.CommandText = SQL.CreateDatabaseScript();
                sqlCommand.ExecuteNonQuery();
            }
            //ak nastane chyba, vytvorím logy
            catch (Exception e)
            {
                // Errors are logged and shown but not rethrown, so the constructor finishes even
                // if the file could not be set up.
                new ProgramLog(e.Message, e.Source, e.StackTrace);

                MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "ERROR",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The connection is closed whether or not the script succeeded.
            db_connection.Close();
        }
    }
}
