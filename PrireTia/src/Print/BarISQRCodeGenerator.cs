using System;

namespace PrireTia.Print
{
    /// <summary>
    /// Генерация фрагмента шаблона с QR-кодом.
    /// </summary>
    public class BarISQRCodeGenerator
    {
        /// <summary>
        /// Генерация фрагмента шаблона с QR-кодом.
        /// </summary>
        /// <param name="text">Текст запроса</param>
        /// <param name="size">Размер QR-кода.</param>
        /// <returns></returns>
        public static string Generate(string text, int size)
        {
            // Builds the code with error correction level Q and returns the PNG image as a Base64
            // string, ready to embed in a print template.
            var qrGenerator = new QRCodeGenerator();
            var qrCode = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q, false);

            var qrcodeGraphic = string.Empty;
            using (var stream = new System.IO.MemoryStream())
            {
                // size is passed to GetGraphic as the pixel size of each module, so the image
                // grows with the module count of the text.
                using (var bitmap = qrCode.GetGraphic(size, System.Drawing.Color.Black, System.Drawing.Color.White))
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                qrcodeGraphic = Convert.ToBase64String(stream.ToArray());
            }
            return qrcodeGraphic;
        }
    }
}
