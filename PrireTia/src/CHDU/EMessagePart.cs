/*
 * Names the four parts a message can have: request, response, print and stamp.
 */
namespace PrireTia.CHDU
{
    public enum EMessagePart
    {
        Request,
        Response,
        Print,
        Stamp
    }
}
