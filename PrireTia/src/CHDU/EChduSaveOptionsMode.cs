/*
 * Save formats, from numeric renderings through text to raw bytes.
 */
namespace PrireTia.CHDU
{
    public enum EChduSaveOptionsMode
    {
        Hex,
        Decimal,
        Binary,
        Text,
        SepareText,
        Bytes
    }
}
