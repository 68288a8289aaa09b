using Microsoft.Win32;

namespace GaldaVik
{
  class SQL { 
    public static string CreateDatabaseScript()
    {
      // Builds the current schema in one transaction, so a failed statement leaves no half-made
      // database. The receipts, items and unsentreceipts tables already hold the columns the later
      // ALTER scripts add, so those scripts apply only to databases made before them.
      return @"BEGIN TRANSACTION;
                            CREATE TABLE IF NOT EXISTS 'receipts' (
	                            'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
	                            'uid'	TEXT NOT NULL,
	                            'amount'	TEXT NOT NULL,
	                            'receiptnumber'	TEXT,
	                            'intreceiptnumber'	TEXT,
	                            'date'	TEXT,
	                            'mod'	TEXT,
	                            'paycard'	TEXT,
	                            'paycash'	TEXT,
                                'paystr'	TEXT,
	                            'xmldata'	TEXT,
	                            'receipttype'	TEXT,
	                            'invoicenumber'	TEXT,
	                            'taxbasebasic'	TEXT,
	                            'taxbasereduced'	TEXT,
	                            'basicvatamount'	TEXT,
	                            'reducedvatamount'	TEXT,
	                            'taxfreeamount'	TEXT,
                                'change'    TEXT
                            );
                            CREATE TABLE IF NOT EXISTS 'unsentreceipts' (
	                            'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
	                            'date'	TEXT NOT NULL,
	                            'uid'	TEXT NOT NULL,
	                            'state'	TEXT NOT NULL,
	                            'print'	TEXT NOT NULL,
                                'blockid'	TEXT NOT NULL
                            );
                            CREATE TABLE IF NOT EXISTS 'items' (
	                            'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
	                            'receiptid'	INTEGER NOT NULL,
	                            'name'	TEXT,
                                'mj'	TEXT,
	                            'unitprice'	TEXT,
	                            'price'	TEXT,
	                            'vatrate'	TEXT,
	                            'quantity'	INTEGER,
	                            'refid'	TEXT,
                                'voucher' TEXT
                            );
                            CREATE TABLE IF NOT EXISTS 'environment' (
	                            'id'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
	                            'name'	TEXT NOT NULL,
	                            'value'	TEXT,
	                            'enabled'	TEXT
                            );
                            INSERT INTO 'environment' ('id','name','value','enabled') VALUES (0,'Vystavil','Predavac 1','true'),
                             (1,'DriverPass','',''),
                             (2,'EnablePohoda','','false'),
                             (3,'PohodaIn','C:/eKasa/in.xml',''),
                             (4,'PohodaOut','C:/eKasa/out.xml',''),
                             (5,'ProtocolID','1074E0DF-CA98-4DD2-8E6C-6CEF88506C18',NULL),
                             (6,'DeveloperMode','','false'),
                             (7,'OnStartup','','false'),
                             (8,'InitSetup','','true'),
                             (9,'Zakaznik','','false'),
                             (10,'AfterFooter','Ďakujeme za nákup','false'),
                             (11,'LineLength','48',''),
                             (12,'IUInitSetup','','true'),
                             (13,'AUInitSetup','','true'),
                             (14,'Servis','','false'),
                             (15,'UseReverse','','true'),
                             (16,'EnableMRP','','false'),
                             (17,'EnableErrors','','true'),
                             (18,'SendErrors','','true'),
                             (19,'EnableTerminal','','false'),
                             (20,'TerminalPOST','',''),
                             (21,'TerminalGET','',''),
                             (22,'PohodaPath','C:/Program Files (x86)/STORMWARE/POHODA SK/Pohoda.exe',''),
                             (23,'PohodaUser','Admin',''),
                             (24,'PohodaPass','admin',''),
                             (25,'EnableVydajka','','false'),
                             (26,'TerminalDelete','','false'),
                             (27,'VydajkaAuto','','true'),
                             (28,'UseLogo','','true'),
                             (29,'EnableStore','','false'),
                             (30,'PohodaIco','',''),
                             (31,'PohodaDbName','','');
                            COMMIT;";
    }

    public static string UpdateIUFirstLoadScript()
    {
      // Settings added after the first schema get an id from AUTOINCREMENT. Name is not unique, so
      // running one of these inserts twice adds a duplicate setting row.
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('IUInitSetup','','false'),
                            ('AUInitSetup','','false');";
    }

    public static string UpdateServisScript()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('Servis','','false');";
    }

    public static string UpdatePaymentsScript()
    {
      // Both columns are added in a single script; if paystr already exists, the first ALTER
      // fails. The full script creates paystr but never payvmp.
      return @"ALTER TABLE 'receipts'
                            ADD 'paystr' TEXT;
                           ALTER TABLE 'receipts'                            
                            ADD 'payvmp' TEXT;";
    }

    public static string UpdateUseReverseScript()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('UseReverse','','true');";
    }

    public static string UpdateUseLogoScript()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('UseLogo','','true');";
    }

    public static string UpdateChangeScript()
    {
      // A database created from the full script already has this column, so this ALTER fails
      // there.
      return @"ALTER TABLE 'receipts'
                            ADD 'change' TEXT";
    }

    public static string UpdateEnableMRP()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('EnableMRP','','false');";
    }

    public static string UpdateEnableErrors()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('EnableErrors','','true');";
    }

    public static string UpdateSendErrors()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('SendErrors','','true');";
    }

    public static string UpdateTerminal()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('TerminalGET','',''), ('TerminalPOST','',''), ('EnableTerminal','','false');";
    }

    public static string UpdateItemsVoucher()
    {
      // A database created from the full script already has this column, so this ALTER fails
      // there.
      return @"ALTER TABLE 'items'
                            ADD 'voucher' TEXT;";
    }

    public static string UpdateTerminalv2()
    {
      // These rows get empty values, unlike the full script, which seeds a program path and login
      // values.
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('PohodaPath','',''), ('PohodaUser','',''), ('PohodaPass','',''), ('EnableVydajka','','false');";
    }

    public static string UpdateVydajka()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('VydajkaAuto','','true');";
    }

    public static string UpdatePohodaIco()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('PohodaIco','','');";
    }

    public static string UpdateUnsentreceiptsBlockID()
    {
      // Rows added this way can hold null in blockid, although the full script declares it NOT
      // NULL.
      return @"ALTER TABLE 'unsentreceipts'
                            ADD 'blockid' TEXT;";
    }

    public static string UpdateStore()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('EnableStore','','false');";
    }

    public static string UpdatePohodaDbName()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('PohodaDbName','','');";
    }
  }
}
