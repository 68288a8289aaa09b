// Stand-in for the old QRCoder 1.0 API that the driver's print code calls
// (QRCodeGenerator.CreateQrCode returning a nested QRCode with GetGraphic). It hands the work on
// to the QRCoder package served by NuGet and is compiled into PrireTia.dll.
using System.Drawing;

namespace PrireTia.Print
{
    public class QRCodeGenerator
    {
        public enum ECCLevel { L, M, Q, H }

        public QRCode CreateQrCode(string plainText, ECCLevel eccLevel, bool forceUtf8)
        {
            using (global::QRCoder.QRCodeGenerator generator = new global::QRCoder.QRCodeGenerator())
            {
                return new QRCode(generator.CreateQrCode(plainText, (global::QRCoder.QRCodeGenerator.ECCLevel)eccLevel, forceUtf8));
            }
        }

        public class QRCode
        {
            private readonly global::QRCoder.QRCodeData data;

            internal QRCode(global::QRCoder.QRCodeData data)
            {
                this.data = data;
            }

            public Bitmap GetGraphic(int pixelsPerModule, Color darkColor, Color lightColor)
            {
                using (global::QRCoder.QRCode code = new global::QRCoder.QRCode(data))
                {
                    return code.GetGraphic(pixelsPerModule, darkColor, lightColor, true);
                }
            }
        }
    }
}
