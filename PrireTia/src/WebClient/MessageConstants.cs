namespace PrireTia.WebClient
{
    /// <summary>
    /// Endpoints and product identifiers. As consts they are compiled into calling assemblies, so
    /// changing one requires rebuilding those assemblies.
    /// </summary>
    public class MessageConstants
    {
        #region Constants

        /// <summary>
        /// URL adresa EKASA webservisu
        /// </summary>
        public const string EKASA_URL = "https://ekasa.financnasprava.sk/mdu/soap/services/v2";
        /// <summary>
        /// URL adresa EKASA webservisu pre testovanie
        /// </summary>
        public const string EKASA_URL_TEST = "https://iekasa.financnasprava.sk/mdu/soap/services/v2";
        /// <summary>
        /// URL adresa EKASA wsdl
        /// </summary>
        public const string EKASA_URL_WSDL = "https://ekasa.financnasprava.sk/mdu/soap/services/v2/ekasa_v2.wsdl";

        public const string COMPANY_NAME = "TORDELIX TECHNOLOGIES, s. r. o.";

        public const string PPEKK_NAME = "prireTia.win";
        public const string CHDU_NAME = "taxIS.CHDU";

        /// <summary>
        /// Version strings use different formats per product and are kept exactly as written.
        /// </summary>
        public const string PPEKK_VERSION = "1.0.1.0";
        public const string CHDU_VERSION = "v1.01";

        #endregion
              
    }
}
