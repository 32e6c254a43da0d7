using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Satış ekranındaki sepet. AraToplam kalemlerin brütü; Indirim kalem ve sepet indirimlerinin toplamı
/// (ikram sayılmaz); GenelToplam ödenecek tutar.
/// </summary>
public sealed record SepetGorunumu(
    Guid SiparisId, int No, SiparisDurumu Durum, IReadOnlyList<SepetKalemiGorunumu> Kalemler,
    Para AraToplam, Para Indirim, Para GenelToplam, Para Odenen, Para Kalan, Guid? MusteriId = null)
{
    public bool Bos => Kalemler.Count == 0;
    public bool OdemeVar => !Odenen.SifirMi;
    public bool MusteriVar => MusteriId is not null;

    public static SepetGorunumu Olustur(Siparis s)
    {
        var kalemIndirimi = Para.Topla(s.Kalemler.Where(k => k.IkramTuru == IkramTuru.Yok).Select(k => k.Brut - k.Net));
        return new(s.Id, s.No, s.Durum,
            [.. s.Kalemler.Select(k => new SepetKalemiGorunumu(k.Id, k.UrunAdi, k.Adet, k.BirimFiyat, k.Net,
                k.IkramTuru == IkramTuru.Ikram, k.IkramTuru == IkramTuru.SadakatOdulu))],
            s.BrutToplam, kalemIndirimi + s.SepetIndirimTutari, s.GenelToplam, s.Odenen, s.Kalan, s.MusteriId);
    }
}

/// <summary>Sepet satırı; Tutar indirim ve ikram düşülmüş satır tutarıdır.</summary>
public sealed record SepetKalemiGorunumu(Guid Id, string Ad, int Adet, Para BirimFiyat, Para Tutar, bool Ikram, bool SadakatOdulu);

/// <summary>Satış ekranının ödeme seçenekleri (şube ayarı).</summary>
public sealed record SatisSecenekleri(bool KartVar, IReadOnlyList<string> YemekKartlari)
{
    public static string Anahtar(Guid subeId) => "satis-secenekleri:" + subeId;

    /// <summary>Ödeme tipleri ekranında açılıp kapatılabilen yemek kartları.</summary>
    public static IReadOnlyList<string> TumYemekKartlari { get; } =
        ["Multinet", "Edenred", "Pluxee", "Metropol", "Setcard", "Tokenflex"];

    public static SatisSecenekleri Varsayilan { get; } = new(true, TumYemekKartlari);
}
