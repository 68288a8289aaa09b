namespace PrireTia.CHDU
{
    /// <summary>
    /// Výsledok zápisu správy: prvý zapísaný blok a počet blokov.
    /// </summary>
    internal class ResultWriteBlock
    {
        public long StartBlockID { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// The first written part gives the message's start block; later parts only add to Count.
        /// </summary>
        public static void Join(ref ResultWriteBlock total, ResultWriteBlock part)
        {
            if (total.Count == 0)
            {
                total.StartBlockID = part.StartBlockID;
            }

            total.Count += part.Count;
        }
    }
}
