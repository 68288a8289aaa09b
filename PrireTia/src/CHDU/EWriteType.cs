/*
 * How a write is made: by message, write only, or write and print.
 */
namespace PrireTia.CHDU
{
    public enum EWriteType
    {
        ByMessage,
        WriteOnly,
        WriteAndPrint
    }
}
