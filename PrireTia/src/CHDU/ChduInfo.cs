/*
 * Holds the CHDU state with explicit "not present" markers set by the constructor. The dates start
 * at DateTime.MinValue, so any real date compares later.
 */
using System;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Stav CHDU načítaný z poslednej pečiatky. -1 znamená, že blok chýba.
    /// </summary>
    internal class ChduInfo
    {
        public ChduInfo()
        {
            StartChduID = -1;
            AutentificationID = -1;
            IdentificationID = -1;
            LastFailBlock = -1;

            OldestFailBlock = DateTime.MinValue;
            LastWriteDate = DateTime.MinValue;
            LastReceiptDate = DateTime.MinValue;
        }

        public long StartChduID { get; set; }
        public long AutentificationID { get; set; }
        public long IdentificationID { get; set; }
        public long LastFailBlock { get; set; }

        /// <summary>
        /// These counters are not set in the constructor, so they start at 0.
        /// </summary>
        public int FailCounts { get; set; }
        public int LastOfflineNumber { get; set; }
        public int LastReceiptNumber { get; set; }

        public DateTime OldestFailBlock { get; set; }
        public DateTime LastWriteDate { get; set; }
        public DateTime LastReceiptDate { get; set; }
    }
}
