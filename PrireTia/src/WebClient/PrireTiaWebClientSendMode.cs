/*
 * Sending environment; NotSet is first, so it is the default value 0.
 */
namespace PrireTia.WebClient
{
    public enum PrireTiaWebClientSendMode
    {
        NotSet,
        Prod,
        Test
    }
}
