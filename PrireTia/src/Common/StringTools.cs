/*
 * Removes diacritics: the text is decomposed to Unicode form D, non-spacing marks are dropped, and
 * the rest is recomposed to form C.
 */
using System.Globalization;
using System.Text;

namespace PrireTia.Common
{
    public class StringTools
    {
        private static string RemoveDiacritics(string text)
        {
            // Example: 'č' decomposes to 'c' plus a combining caron, and the caron is dropped,
            // leaving 'c'. A null text throws here.
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var c in normalizedString)
            {
                UnicodeCategory unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
