// Stand-in for the maker's fiscalisation library, which can't be had: QR codes for reports, made
// through QRCoder.
using QRCoder;

namespace NorleZo.Fiscalisation
{
    public static class QrCode
    {
        /// <summary>
        /// A PNG QR code of the data, base64 encoded; size is the number of pixels a module.
        /// </summary>
        public static string GenerateQrCodeBase64(string data, int size)
        {
            using var generator = new QRCodeGenerator();
            using var qrCodeData = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M);
            return Convert.ToBase64String(new PngByteQRCode(qrCodeData).GetGraphic(size));
        }
    }
}
