/*
 * Tests SQLDriver against a new SQLite database in a fresh folder for each test. It covers receipt
 * rows and their items, the unsent-receipt queue with its attempt counter, the column
 * UpdateDatabase adds to older schemas, the settings table and CSV export. TempDatabase builds the
 * schema from a given script, so a test can pass in an altered script to model an older database.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using eKasaRestServer;
using Xunit;

namespace Tests
{
    public class SqlDriverTests
    {
        /// <summary>
        /// A SQLDriver pointed at a new database made by the program's own create script.
        /// </summary>
        static SQLDriver TempDatabase(string createScript)
        {
            SQLDriver db = new SQLDriver();
            db.databasePath = Path.Combine(TestFiles.NewFolder(), "database.db");
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + db.databasePath))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                // The whole script runs as one command text.
                command.CommandText = createScript;
                command.ExecuteNonQuery();
            }
            // UpdateDatabase runs on the created file and brings older schemas up to date, as
            // OlderDatabaseGetsTheAttemptColumn checks.
            db.UpdateDatabase();
            return db;
        }

        static string Receipt(SQLDriver db, string type, string amount, string paycash)
        {
            // Inserts a row with a null uid and returns the new receipt id.
            return db.InsertReceipt(new Dictionary<string, string>
            {
                { "uid", null }, { "amount", amount }, { "receipttype", type }, { "mod", "ONLINE" },
                { "paycash", paycash }, { "paycard", "0.00" }, { "rounding", "0.01" }
            });
        }

        [Fact]
        public void ReceiptWithItemsIsStoredAndListedByColumn()
        {
            SQLDriver db = TempDatabase(SQL.CreateDatabaseScript());
            string[,] items = new string[1, 11];
            // Only some columns are set: 0 name, 4 unit price and 7 unit (mj), which are read back
            // below, plus 2 and 5.
            items[0, 0] = "Chlieb"; items[0, 2] = "2.00"; items[0, 4] = "1.25"; items[0, 5] = "2.50"; items[0, 7] = "ks";

            string id = Receipt(db, "PD", "7.00", "3.00");
            db.InsertReceiptItems(items, id);

            string[,] rows = db.GetReceiptsByDate("id = " + id);
            // The null uid from the helper comes back as "".
            Assert.Equal("", rows[0, 1]);
            Assert.Equal("7.00", rows[0, 2]);
            Assert.Equal("ONLINE", rows[0, 6]);
            Assert.Equal("3.00", rows[0, 8]);
            Assert.Equal("0.01", rows[0, 9]);
            Assert.Equal("PD", rows[0, 10]);
            // Date column 5 is listed as dd.MM.yyyy HH:mm:ss.
            Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d$", rows[0, 5]);
            // GetReceiptId takes a SQL condition that may carry ORDER BY and LIMIT, and returns
            // the id of the first matching row.
            Assert.Equal(id, db.GetReceiptId("receipttype = 'PD' ORDER BY id DESC LIMIT 1"));
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + db.databasePath))
            using (SQLiteCommand command = new SQLiteCommand("SELECT name || '|' || mj || '|' || unitprice FROM items WHERE receiptid = " + id, connection))
            {
                connection.Open();
                // Joining name, mj and unitprice with | shows the item was stored under the
                // receipt id.
                Assert.Equal("Chlieb|ks|1.25", command.ExecuteScalar());
            }
        }

        [Fact]
        public void UnsentQueueCountsAttemptsAndTurnsOnline()
        {
            SQLDriver db = TempDatabase(SQL.CreateDatabaseScript());
            string id = Receipt(db, "PD", "7.00", "7.00");

            // The queue row holds the receipt id at column 0 and the four given values at columns
            // 1, 2, 3 and 5; column 4 starts as "false".
            db.InsertIntoUnsendReceits(id, "13.12.2026 10:00:00", "5", "OFFLINE", "42");
            string[,] queue = db.GetAllUnsentReceipts();
            Assert.Equal(new[] { id, "13.12.2026 10:00:00", "5", "OFFLINE", "false", "42" }, new[] { queue[0, 0], queue[0, 1], queue[0, 2], queue[0, 3], queue[0, 4], queue[0, 5] });

            // Attempt starts at 0, so reading it and adding one stores 1.
            db.UpdateUnsentReceiptsAttempt(id, int.Parse(db.GetUnsentReceiptsAttempt(id)) + 1);
            Assert.Equal("1", db.GetUnsentReceiptsAttempt(id));
            // Sets column 4 to "true" on every queued row.
            db.UpdatePrintToAllUnsendReceipts();
            Assert.Equal("true", db.GetAllUnsentReceipts()[0, 4]);

            // Gives the receipt its online uid before it leaves the queue.
            db.UpdateSentOfflineToOnlineReceipt(id, "O-123");
            db.DeleteUnsendReceipt(id);
            Assert.Equal(0, db.GetAllUnsentReceipts().GetLength(0));
            Assert.Equal("O-123", db.GetReceiptsByDate("id = " + id)[0, 1]);
        }

        [Fact]
        public void OlderDatabaseGetsTheAttemptColumn()
        {
            // Removes the attempt column from the table definition; the match must be exact,
            // including the tab and CRLF.
            string oldScript = SQL.CreateDatabaseScript().Replace("'blockid'\tTEXT NOT NULL,\r\n   'attempt'\tINTEGER NOT NULL DEFAULT 0", "'blockid'\tTEXT NOT NULL");
            // Fails here if the replace matched nothing, so the test cannot pass on an unchanged
            // schema.
            Assert.DoesNotContain("attempt", oldScript);

            SQLDriver db = TempDatabase(oldScript);
            db.InsertIntoUnsendReceits("7", "13.12.2026 10:00:00", "5", "OFFLINE", "42");

            // The added column defaults to 0 for the row just queued.
            Assert.Equal("0", db.GetUnsentReceiptsAttempt("7"));
        }

        [Fact]
        public void SettingsReadAndUpdate()
        {
            SQLDriver db = TempDatabase(SQL.CreateDatabaseScript());

            // A setting has a text value and a flag value; Get returns both as a two-element
            // array.
            db.Update("IUInitSetup", null, "false");
            db.Update("LineLength", "42", null);

            Assert.Equal(new[] { "", "false" }, db.Get("IUInitSetup"));
            Assert.Equal(new[] { "42", "" }, db.Get("LineLength"));
            // Values written as null, and unknown settings, read back as empty strings.
            Assert.Equal(new[] { "", "" }, db.Get("NoSuchSetting"));
        }

        [Fact]
        public void ExportWritesHeaderAndRowsWithSeparator()
        {
            SQLDriver db = TempDatabase(SQL.CreateDatabaseScript());
            string id = Receipt(db, "VK", "50.00", "50.00");
            string file = Path.Combine(TestFiles.NewFolder(), "export.csv");

            // Columns are joined with the given separator, with the header line first.
            db.ExportDatabase(" ; ", file);

            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("id ; uid ; amount ; receiptnumber", lines[0]);
            // The null uid gives nothing between two separators.
            Assert.StartsWith(id + " ;  ; 50.00 ; ", lines[1]);
            // One receipt gives the header line and one data line.
            Assert.Equal(2, lines.Length);
        }
    }
}
