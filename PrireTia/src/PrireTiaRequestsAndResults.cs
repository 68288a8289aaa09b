using System;

namespace PrireTia
{
    public class PrireTiaPicture
    {
        public System.Drawing.Imaging.ImageFormat Format { get; set; }
        public byte[] Data { get; set; }
    }

    public class PrireTiaSendRequest
    {
        public string DataXml { get; set; }
        public PrireTiaPrintOptions Print { get; set; }
    }

    public class PrireTiaPrintResult
    {
       
        /// <summary>
        /// HTML kodu ak je nastanvené v printOptions-Mode
        /// </summary>        
        public string HTML { get; set; }
    }

    public class PrireTiaSendResult
    {
        /// <summary>
        /// Kod chyby,ak je hodnota <> 0 , doslo k chybe pri spracovani dat
        /// </summary>
        public int ErrorCode { get; set; }
        /// <summary>
        /// Popis chyby
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Kod warningu, ak je chyba v cloude, data su zapisane do bloku
        /// </summary>
        public int WarningCode { get; set; }
        /// <summary>
        /// Popis warningu
        /// </summary>
        public string WarningMessage { get; set; }
        /// <summary>
        /// Unikatne id dokladu
        /// </summary>
        public string ReceiptId { get; set; }
        public string QRCode { get; set; }
       /// <summary>
       /// Interne id bloku 
       /// </summary>
        public long BlockId { get; set; }      
        /// <summary>
        /// HTML kodu ak je nastanvené v printOptions-Mode
        /// </summary>        
        public string HTML { get; set; }

    }

    public class PrireTiaInitResult
    {
        /// <summary>
        /// Urcuje ci doslo ku chybe,ze neprebehla inicializacia
        /// </summary>
        public bool OK { get; set; }
        /// <summary>
        /// Popis chyby, ak doslo k chybe-( vznik noveho bloku a stara neukoncena..)
        /// </summary>
        public string Message { get; set; }

        public int WarningCode { get; set; }

        public int ErrorCode { get; set; }

        /// <summary>
        /// Warning codes are ORed together as bit flags; messages are collected one per line.
        /// </summary>
        public void AddWarning(Common.PrireTiaWarningCode code, string message)
        {
            this.WarningCode = this.WarningCode | (int)code;
            if (!string.IsNullOrEmpty(this.Message))
                this.Message += System.Environment.NewLine + message;
            else
                this.Message = message;
        }

    }
        
  
    


}
