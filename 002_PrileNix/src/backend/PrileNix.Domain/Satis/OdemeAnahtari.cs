namespace PrileNix.Domain.Satis;

/// <summary>
/// Ödeme + alt tip toplamları için dictionary anahtarı.
/// Biçim: "Nakit", "Kart", "YemekKarti:Multinet" vb.
/// </summary>
public static class OdemeAnahtari
{
    public static string Olustur(OdemeTipi tip, string? altTip) =>
        tip is OdemeTipi.YemekKarti or OdemeTipi.YemekPlatformu
        && !string.IsNullOrWhiteSpace(altTip)
            ? $"{tip}:{altTip.Trim()}"
            : tip.ToString();
}
