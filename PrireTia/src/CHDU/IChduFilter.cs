/*
 * Filter contract that returns true when a message passes; ChduFilterMessages implements it.
 */
namespace PrireTia.CHDU
{
    public interface IChduFilter
    {
        bool IsFilterSuccess(ChduMessage message);
    }
}
