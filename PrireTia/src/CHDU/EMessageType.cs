/*
 * Message type codes held as byte values. ChduFilterMessages compares them with the type in a
 * message's start block and treats UndefinedMessage (0) as no filter.
 */
namespace PrireTia.CHDU
{
    public enum EMessageType
    {
        UndefinedMessage = 0x00,

        StartCHDU = 0x01,                        // POZRS
        AuthData = 0x02,                         // COBDAP
        IdentityData = 0x03,                     // COBDAT
        ServiceMessage = 0x04,                   // SERVIS
        ChangeVersionDriver = 0x05,              // POVIDV
        ExportCHDU = 0x06,                       // EXPORT

        /// <summary>
        /// Codes 0x07 to 0x09 are unassigned, so this group starts at 0x0a.
        /// </summary>
        LoginDocumentSuccess = 0x0a,             // PRIHLSPR
        LoginDocumentFail = 0x0b,                // PRIHLCHPR
        ReLoginDocumentSuccess = 0x0c,           // ZNOVPSPR
        ReLoginDocumentFail = 0x0d,              // ZNOVPCHPR
        LoginLocationSuccess = 0x0e,             // PRIHLSMIM
        LoginLocationFail = 0x0f,                // PRIHLCHMIM
        ReLoginLocationSuccess = 0x10,           // ZNOVMSMIM
        ReLoginLocationFail = 0x11,              // ZNOVCHMIM
        FinancialStatement = 0x12,               // UCTOVKA

        /// <summary>
        /// 0x13 is unassigned; this follows FinancialStatement (0x12) at 0x14.
        /// </summary>
        SendLogo = 0x14,                         // LOGO

        PrintTreasuryDocument = 0x15,            // TFD
        PrintPaymentOfInvoices = 0x16,           // ZLPOFU
        PrintDeposit = 0x17,                     // TPPD
        PrintWithdrawalCash = 0x18,              // TVPHB
        PrintParagon = 0x19,                     // PO
        CopyDocument = 0x1a,                     // DUPLIKAT
        PrintText = 0x1b,                        // LTEXT
        /// <summary>
        /// Shares the UCTOVKA tag with FinancialStatement but is a separate code, 0x1c rather than
        /// 0x12.
        /// </summary>
        PrintFinancialStatement = 0x1c,          // UCTOVKA
        PrintUnsendMessage = 0x1d
    }
}
