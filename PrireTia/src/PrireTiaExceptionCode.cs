/*
 * Integer error codes for CHDU and receipt operations, kept as plain constants so they can be
 * compared with numeric error codes.
 */
namespace PrireTia
{
    /// <summary>
    /// Kódy výnimiek CHDU, zhodné s PrireTiaErrorCode.Chdu a SendReceipt.
    /// </summary>
    public static class PrireTiaExceptionCode
    {
        public const int PortOpenFaild = 4000;
        public const int NotConnectedChdu = 4001;
        public const int NotWriteData = 4002;
        public const int PortTimeoutCommand = 4003;
        public const int PortTimeout = 4004;
        public const int BadCommand = 4005;
        public const int BadParameterRange = 4006;
        public const int BadParameter = 4007;
        public const int CtsError = 4008;
        public const int NotInitializeChdu = 4009;
        /// <summary>
        /// The values are not in numeric order and 4010 and 4015 are absent, so code should refer
        /// to the names.
        /// </summary>
        public const int BadDataBlock = 4014;
        public const int BadInitializationChdu = 4011;
        public const int NotLoadedIdentificationData = 4012;
        public const int NotLoadedAuthentifiactionData = 4013;
        public const int ChangedChdu = 4016;
        public const int LockChdu = 4017;
        /// <summary>
        /// This is the only code outside the 4000 range.
        /// </summary>
        public const int IssueDatoBeforLastReceiptDate = 3000;
    }
}
