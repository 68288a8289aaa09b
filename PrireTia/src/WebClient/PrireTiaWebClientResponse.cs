namespace PrireTia.WebClient
{
    /// <summary>
    /// Odpoveď eKasa webservice
    /// </summary>
    public class PrireTiaWebClientResponse
    {
        /// <summary>
        /// Typ chyby (0-ESB, 1004-Unsupported format, 1005 - Unknown)
        /// </summary>
        public int ErrorType { get; set; }

        /// <summary>
        /// Plain text of the response, kept apart from the parsed ResponseMessage.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Request správa
        /// </summary>
        public string RequestMessage { get; set; }

        /// <summary>
        /// Odpoveď správa
        /// </summary>
        public ResponseMessage ResponseMessage { get; set; }
    }
}
