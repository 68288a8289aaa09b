/*
 * Plain holder of request settings: send mode, print options, e-mail address and a service
 * timeout, with no logic of its own.
 */
using PrireTia.WebClient;

namespace PrireTia
{
    public class PrireTiaSendUnsendRequest
    {
        public PrireTiaWebClientSendMode SendMode { get; set; }
        public PrireTiaPrintOptions Print { get; set; }
        public string Email { get; set; }
        public int FsServiceTimeout { get; set; }
    }
}
