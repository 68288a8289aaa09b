/*
 * Supplies the SQLite schema script for the application's local database. The script is one
 * transaction that creates the receipts, unsentreceipts, items and environment tables and seeds
 * environment with default settings. Tables use IF NOT EXISTS, so existing ones are left
 * untouched, but the seed insert uses fixed ids and has no conflict clause. Nothing is executed
 * here; the caller runs the returned text.
 */
namespace eKasaRestServer 
{
    partial class SQL
    {
        /// <summary>
        /// Returns the same constant text on every call. The text holds several statements, so only
        /// an API that runs every statement in a batch applies all of it.
        /// </summary>
        public static string CreateDatabaseScript()
        {
            // Money, counts and dates are stored as TEXT, except items.quantity and
            // unsentreceipts.attempt, which are INTEGER; attempt starts at 0. items.receiptid is a
            // plain integer with no foreign key, so its rows are not checked against receipts. In
            // environment, on/off settings keep 'true' or 'false' in enabled, others keep their
            // setting in value, and rows such as AfterFooter use both. The insert gives ids 0 to
            // 35 explicitly. If environment already holds any of those ids, the primary key
            // rejects the statement, and because the insert is a single statement, none of its 36
            // rows are added.
            string script = "BEGIN TRANSACTION;\r\n" +
                            "CREATE TABLE IF NOT EXISTS 'receipts' (\r\n" +
	                        "	'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,\r\n" +
	                        "	'uid'	TEXT NOT NULL,\r\n" +
	                        "	'amount'	TEXT NOT NULL,\r\n" +
	                        "	'receiptnumber'	TEXT,\r\n" +
	                        "	'intreceiptnumber'	TEXT,\r\n" +
	                        "	'date'	TEXT,\r\n" +
	                        "	'mod'	TEXT,\r\n" +
	                        "	'paycard'	TEXT,\r\n" +
	                        "	'paycash'	TEXT,\r\n" +
                            "   'paystr'	TEXT,\r\n" +
	                        "	'xmldata'	TEXT,\r\n" +
	                        "	'receipttype'	TEXT,\r\n" +
	                        "	'invoicenumber'	TEXT,\r\n" +
	                        "	'taxbasebasic'	TEXT,\r\n" +
	                        "	'taxbasereduced'	TEXT,\r\n" +
	                        "	'basicvatamount'	TEXT,\r\n" +
	                        "	'reducedvatamount'	TEXT,\r\n" +
	                        "	'taxfreeamount'     TEXT,\r\n" +
                            "   'change'    TEXT,\r\n" +
                            "   'rounding'    TEXT\r\n" +
                            ");\r\n" +
                            "CREATE TABLE IF NOT EXISTS 'unsentreceipts' (\r\n" +
	                        "	'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,\r\n" +
	                        "	'date'	TEXT NOT NULL,\r\n" +
	                        "	'uid'	TEXT NOT NULL,\r\n" +
	                        "	'state'	TEXT NOT NULL,\r\n" +
	                        "	'print'	TEXT NOT NULL,\r\n" +
                            "   'blockid'	TEXT NOT NULL,\r\n" +
                            "   'attempt'	INTEGER NOT NULL DEFAULT 0\r\n" +
                            ");\r\n" +
                            "CREATE TABLE IF NOT EXISTS 'items' (\r\n" +
	                        "	'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,\r\n" +
	                        "	'receiptid'	INTEGER NOT NULL,\r\n" +
	                        "	'name'	TEXT,\r\n" +
                            "   'mj'	TEXT,\r\n" +
	                        "	'unitprice'	TEXT,\r\n" +
	                        "	'price'	TEXT,\r\n" +
	                        "	'vatrate'	TEXT,\r\n" +
	                        "	'quantity'	INTEGER,\r\n" +
	                        "	'refid'	TEXT,\r\n" +
                            "   'voucher' TEXT\r\n" +
                            ");\r\n" +
                            "CREATE TABLE IF NOT EXISTS 'environment' (\r\n" +
	                        "	'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,\r\n" +
	                        "	'name'	TEXT NOT NULL,\r\n" +
	                        "	'value'	TEXT,\r\n" +
	                        "	'enabled'	TEXT\r\n" +
                            ");\r\n" +
                            "INSERT INTO 'environment' ('id','name','value','enabled') VALUES (0,'Vystavil','Predavac 1','true'),\r\n" +
                             " (1,'DriverPass','',''),\r\n" +
                             " (2,'EnablePohoda','','false'),\r\n" +
                             " (3,'PohodaIn','C:/eKasa/in.xml',''),\r\n" +
                             " (4,'PohodaOut','C:/eKasa/out.xml',''),\r\n" +
                             " (5,'ProtocolID','1074E0DF-CA98-4DD2-8E6C-6CEF88506C18',NULL),\r\n" +
                             " (6,'DeveloperMode','','false'),\r\n" +
                             " (7,'OnStartup','','false'),\r\n" +
                             " (8,'InitSetup','','true'),\r\n" +
                             " (9,'Zakaznik','','false'),\r\n" +
                             " (10,'AfterFooter','Ďakujeme za nákup','false'),\r\n" +
                             " (11,'LineLength','48',''),\r\n" +
                             " (12,'IUInitSetup','','true'),\r\n" +
                             " (13,'AUInitSetup','','true'),\r\n" +
                             " (14,'Servis','','false'),\r\n" +
                             " (15,'UseReverse','','true'),\r\n" +
                             " (16,'EnableMRP','','false'),\r\n" +
                             " (17,'EnableErrors','','true'),\r\n" +
                             " (18,'SendErrors','','true'),\r\n" +
                             " (19,'EnableTerminal','','false'),\r\n" +
                             " (20,'TerminalPOST','',''),\r\n" +
                             " (21,'TerminalGET','',''),\r\n" +
                             " (22,'PohodaPath','C:/Program Files (x86)/STORMWARE/POHODA SK/Pohoda.exe',''),\r\n" +
                             " (23,'PohodaUser','Admin',''),\r\n" +
                             " (24,'PohodaPass','admin',''),\r\n" +
                             " (25,'EnableVydajka','','false'),\r\n" +
                             " (26,'TerminalDelete','','false'),\r\n" +
                             " (27,'VydajkaAuto','','true'),\r\n" +
                             " (28,'UseLogo','','true'),\r\n" +
                             " (29,'EnableStore','','false'),\r\n" +
                             " (30,'PohodaIco','',''),\r\n" +
                             " (31,'PohodaDbName','',''),\r\n" +
                             " (32,'EnableNexo','','false'),\r\n" +
                             " (33,'NexoUrl','',''),\r\n" +
                             " (34,'NexoUser','user',''),\r\n" +
                             " (35,'NexoPass','pass','');\r\n" +
                            "COMMIT;";


            // The script separates statements and column lines with CRLF, which SQLite treats as
            // ordinary whitespace.
            return script;
        }
    }
}
