using QRCoder;

namespace DalraRo.UI;

/// <summary>
/// A QR code as a PNG <c>data:</c> URL.
/// </summary>
internal static class QrPng
{
    /// <summary>M error correction, 8px/module by default, with the quiet zone drawn.</summary>
    public static string DataUrl(string text, int pixelsPerModule = 8)
    {
        // The QR data and renderer are disposed as soon as the PNG bytes are taken.
        using var data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        // The second argument draws the quiet zone, which scanners need to find the code's edges.
        return "data:image/png;base64," + Convert.ToBase64String(png.GetGraphic(pixelsPerModule, true));
    }
}
