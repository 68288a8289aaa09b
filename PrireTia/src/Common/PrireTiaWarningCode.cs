/*
 * Warning bits under [Flags], so they combine: NotConnectPrinter | BigDifferenceDates is 3.
 */
using System;

namespace PrireTia.Common
{
    [Flags]
    public enum PrireTiaWarningCode
    {
        NotConnectPrinter = 0b_0001,
        BigDifferenceDates = 0b_0010,
        ExpireCertificate = 0b_0100 
    }
}
