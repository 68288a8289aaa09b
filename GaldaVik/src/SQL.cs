/*
 * Holds SQL text for upgrading a database that has environment, receipts, items and unsentreceipts
 * tables. Each method only returns a constant string and runs nothing, so the caller chooses when
 * each script runs and whether it has run before. Nothing here checks for an existing row or
 * column. The environment scripts add settings rows as name, value and enabled, while the ALTER
 * scripts each add one column.
 */
using Microsoft.Win32;

namespace eKasaRestServer
{
  partial class SQL { 
    public static string UpdateIUFirstLoadScript()
    {
      // Two setup rows go in through one multi-row VALUES list, both starting with an empty value
      // and enabled set to false.
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('IUInitSetup','','false'),
                            ('AUInitSetup','','false');";
    }

    public static string UpdateServisScript()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('Servis','','false');";
    }

    public static string UpdatePaymentsScript()
    {
      // The string holds two ALTER statements separated by semicolons, so the executor must accept
      // several statements in one command.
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
      // The two terminal address rows get an empty enabled value, and only EnableTerminal starts
      // as false.
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('TerminalGET','',''), ('TerminalPOST','',''), ('EnableTerminal','','false');";
    }

    public static string UpdateItemsVoucher()
    {
      return @"ALTER TABLE 'items'
                            ADD 'voucher' TEXT;";
    }

    public static string UpdateTerminalv2()
    {
      // Four rows are added at once: three Pohoda settings with an empty enabled value, plus the
      // EnableVydajka switch set to false.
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
      return @"ALTER TABLE 'unsentreceipts'
                            ADD 'blockid' TEXT;";
    }

    public static string UpdateUnsentreceiptsAttempt()
    {
      // NOT NULL works here only because of the DEFAULT, which gives every existing row an attempt
      // of 0.
      return @"ALTER TABLE 'unsentreceipts'
                            ADD 'attempt' INTEGER NOT NULL DEFAULT 0;";
    }

    public static string UpdateStore()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('EnableStore','','false');";
    }

    public static string UpdatePohodaDbName()
    {
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('PohodaDbName','','');";
    }

    public static string UpdateNexoLogin()
    {
      // Unlike the other settings rows, these two start with non-empty values, user and pass.
      return @"INSERT INTO 'environment' ('name','value','enabled') VALUES ('NexoUser','user',''), ('NexoPass','pass','');";
    }
  }
}
