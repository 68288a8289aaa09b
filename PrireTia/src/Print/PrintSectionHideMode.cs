/*
 * Each mode is a distinct bit from 1 to 32, with None as 0, so modes can be OR-ed together.
 */
namespace PrireTia.Print
{
    public enum PrintSectionHideMode
    {
        None =0,
        Mobilna = 0b_000001,            // mode_mobile
        Stacionarna = 0b_000010,        // mode_stationary
        Platca = 0b_000100,             // mode_pay
        Neplatca = 0b_001000,           // mode_non_pay
        JeParagon = 0b_010000,          // mode_paragon
        NieJeParagon = 0b_100000        // mode_not_paragon
    }
}
