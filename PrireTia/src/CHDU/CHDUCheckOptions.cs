namespace PrireTia.CHDU
{
    public enum CHDUCheckOptions
    {
        Hardware = 0b_0001,
        ReceiptData = 0b_0010,
        /// <summary>
        /// All is 1 + 2 = 3, the same as Hardware | ReceiptData.
        /// </summary>
        All = 0b_000001 + 0b_000010,
        /// <summary>
        /// Outside All: the issue date must not be earlier than the last write to the device.
        /// </summary>
        IssueDateOverLastIssueDate = 0b_0100,
    }
}
