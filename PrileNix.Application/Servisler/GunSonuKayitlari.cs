/*
 * Holds the records passed between the end-of-day screens: the preview before closing, the result
 * and printable detail after closing, and the archive row. GunSonuSonucu.Olustur turns a closed
 * Vardiya's Rapor into result lines. OdemeAdlari gives each line its display name from the payment
 * key.
 */
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Kapanıştan önce kasanın sistemdeki durumu; "Nakit" satırı beklenen nakittir.</summary>
public sealed record GunSonuOnizleme(
    Para AcilisNakdi, IReadOnlyList<GunSonuOnizlemeSatiri> Satirlar, int SatisAdedi, Para ToplamSatis, Para ToplamIade);

public sealed record GunSonuOnizlemeSatiri(string Anahtar, string Ad, Para Sistem);

/// <summary>Kapanan günün sonucu; Devir çekmecede kalan, ertesi güne devreden nakittir.</summary>
public sealed record GunSonuSonucu(
    Guid VardiyaId, IReadOnlyList<GunSonuSonucSatiri> Satirlar, Para ToplamFark, Para HesabaAktarilan, Para Devir)
{
    public static GunSonuSonucu Olustur(Vardiya v)
    {
        // Olustur only accepts a closed Vardiya; a missing Rapor throws instead of giving empty
        // totals.
        var rapor = v.Rapor ?? throw new UygulamaHatasi("Vardiya henüz kapanmadı.");
        return new(v.Id,
            [.. rapor.Satirlar.Select(s => new GunSonuSonucSatiri(s.Anahtar, OdemeAdlari.Ad(s.Anahtar), s.Sistem, s.Girilen, s.Fark))],
            rapor.ToplamFark, rapor.HesabaAktarilan ?? Para.Sifir, rapor.Devir ?? Para.Sifir);
    }
}

public sealed record GunSonuSonucSatiri(string Anahtar, string Ad, Para Sistem, Para Sayilan, Para Fark);

/// <summary>Kapanmış bir günün yazdırılabilir raporu.</summary>
public sealed record GunSonuDetayi(
    GunSonuSonucu Sonuc, string SubeAdi, string KasiyerAdi, DateTimeOffset AcilisZamani, DateTimeOffset KapanisZamani,
    Para AcilisNakdi, int SatisAdedi, Para ToplamSatis, Para ToplamIade, IReadOnlyList<NakitHareketi> NakitHareketleri);

/// <summary>Gün sonları listesinin satırı.</summary>
public sealed record GunSonuOzeti(
    Guid VardiyaId, DateTimeOffset AcilisZamani, DateTimeOffset KapanisZamani, string KasiyerAdi, int SatisAdedi,
    Para ToplamSatis, Para ToplamFark);

/// <summary>Ödeme anahtarının ekrandaki adı: "YemekKarti:Multinet" → "Yemek kartı · Multinet".</summary>
public static class OdemeAdlari
{
    public static string Ad(string anahtar)
    {
        // The split happens at the first colon only, so later colons stay in the second part:
        // "YemekKarti:A:B" gives "Yemek kartı" and "A:B".
        var parca = anahtar.Split(':', 2);
        var tip = parca[0] switch
        {
            "KrediKarti" => "Kredi kartı",
            "YemekKarti" => "Yemek kartı",
            "YemekPlatformu" => "Yemek platformu",
            var diger => diger
        };
        // A key without a colon returns only the type name. An unknown prefix passes through
        // unchanged.
        return parca.Length == 2 ? $"{tip} · {parca[1]}" : tip;
    }
}
