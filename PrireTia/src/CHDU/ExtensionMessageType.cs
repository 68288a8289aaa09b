/*
 * Adds an extension method on EMessageType that returns true for nine listed document-producing
 * message types, from logo upload to financial statement, and false for every other value.
 */
namespace PrireTia.CHDU
{
    public static class ExtensionMessageType
    {
        /// <summary>
        /// Indikuje, že ide o správu z PrireTia.dll o tvorbe dokladov.
        /// </summary>
        public static bool IsPrintType(this EMessageType value)
        {
            switch (value)
            {
                case EMessageType.SendLogo:
                case EMessageType.PrintTreasuryDocument:
                case EMessageType.PrintPaymentOfInvoices:
                case EMessageType.PrintDeposit:
                case EMessageType.PrintWithdrawalCash:
                case EMessageType.PrintParagon:
                case EMessageType.CopyDocument:
                case EMessageType.PrintText:
                case EMessageType.PrintFinancialStatement:
                    return true;
            }

            // Unlisted values, including new enum members, fall through to false.
            return false;
        }
    }
}
