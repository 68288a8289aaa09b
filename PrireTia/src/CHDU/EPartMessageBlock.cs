/*
 * Marks a block as a part, the start part, the end part, or a full message.
 */
namespace PrireTia.CHDU
{
    public enum EPartMessageBlock
    {
        Part,
        StartPart,
        EndPart,
        FullMessage
    }
}
