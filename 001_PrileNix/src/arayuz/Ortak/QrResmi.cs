using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PrileNix.Arayuz.Ortak;

/// <summary>
/// Telefonun kamerasıyla okunacak QR kodu. Tema renkleri yazdırmada kalabilir; tarayıcı için
/// net siyah/beyaz olması şart.
/// </summary>
public static class QrResmi
{
    public static BitmapSource Olustur(string metin)
    {
        using var qr = new QRCodeGenerator();
        using var veri = qr.CreateQrCode(metin, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(veri).GetGraphic(12);

        var resim = new BitmapImage();
        using var akis = new MemoryStream(png);
        resim.BeginInit();
        resim.CacheOption = BitmapCacheOption.OnLoad;
        resim.StreamSource = akis;
        resim.EndInit();
        resim.Freeze();
        return resim;
    }
}
