namespace eKasaRestServer
{
    /// <summary>
    /// Export zásob z Pohody pre terminál.
    /// </summary>
    class StoreDataRoot
    {
        public StoreExportData[] root { get; set; }
    }

    class StoreExportData
    {
        public string ItemNo { get; set; }

        public string Name { get; set; }

        public string Unit { get; set; }

        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// -1 until the category gets a number.
        /// </summary>
        public int CategoryID { get; set; } = -1;

        public StoreExportDataPrices[] Prices { get; set; }
    }

    class StoreExportDataPrices
    {
        public int VatRate { get; set; }

        public string SalePriceWithVat { get; set; }
    }
}
