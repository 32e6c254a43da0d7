using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Şubenin ÖKC / mali POS ayarları: Pavo servisinin adresi, ödeme tiplerinin cihazdaki kodları, cihazı
/// bekleme süresi (saniye) ve KDV'si ayrıca verilmemiş kategorilerin KDV oranı.
/// </summary>
public sealed record PosAyarlari(
    bool Aktif, string ServisUrl, int? NakitKodu, int? KartKodu, int? YemekKartiKodu, int ZamanAsimiSn, int VarsayilanKdv)
{
    internal static PosAyarlari Varsayilan { get; } = new(false, "http://localhost:6005", null, null, null, 120, 10);
}

/// <summary>Ürün kategorisinin POS'a giden KDV oranı.</summary>
public sealed record PosKategoriKdv(Guid Id, string Ad, int Kdv);

/// <summary>POS ayar ekranı: ayarlar ve her ürün kategorisi için bir KDV satırı.</summary>
public sealed record PosAyarEkrani(PosAyarlari Ayar, IReadOnlyList<PosKategoriKdv> Kategoriler);

/// <summary>POS ayarları ("pos:&lt;şube&gt;", kategori KDV'leri "pos:&lt;şube&gt;:kdv") ve satışın Pavo cihazına gönderilmesi.</summary>
public sealed class PosServisi
{
    private readonly IPosIstemcisi _pos;
    private readonly IAyarDeposu _ayarlar;
    private readonly IKategoriDeposu _kategoriler;
    private readonly ISiparisDeposu _siparisler;
    private readonly IIsBirimi _isBirimi;

    public PosServisi(IPosIstemcisi pos, IAyarDeposu ayarlar, IKategoriDeposu kategoriler, ISiparisDeposu siparisler, IIsBirimi isBirimi)
    {
        _pos = pos;
        _ayarlar = ayarlar;
        _kategoriler = kategoriler;
        _siparisler = siparisler;
        _isBirimi = isBirimi;
    }

    private const string AdresHatasi = "Servis adresini http://localhost:6005 biçiminde yazın.";

    private static string Anahtar(Guid subeId) => "pos:" + subeId;
    private static string KdvAnahtari(Guid subeId) => Anahtar(subeId) + ":kdv";

    private Task<PosAyarlari> AyarAsync(Guid subeId) => _ayarlar.OkuAsync(Anahtar(subeId), PosAyarlari.Varsayilan);

    private Task<Dictionary<Guid, int>> KdvlerAsync(Guid subeId) => _ayarlar.OkuAsync(KdvAnahtari(subeId), new Dictionary<Guid, int>());

    public async Task<PosAyarEkrani> AyarEkraniAsync(Guid subeId)
    {
        var ayar = await AyarAsync(subeId);
        var kdvler = await KdvlerAsync(subeId);
        return new(ayar, [.. (await _kategoriler.TumuAsync(subeId))
            .Select(k => new PosKategoriKdv(k.Id, k.Ad, kdvler.GetValueOrDefault(k.Id, ayar.VarsayilanKdv)))]);
    }

    public async Task KaydetAsync(Guid subeId, PosAyarEkrani ekran)
    {
        var ayar = ekran.Ayar.Aktif
            ? ekran.Ayar with { ServisUrl = Adres(ekran.Ayar.ServisUrl) ?? throw new UygulamaHatasi(AdresHatasi) }
            : ekran.Ayar;
        if (ayar.ZamanAsimiSn < 1) throw new UygulamaHatasi("Bekleme süresi en az 1 saniye olmalı.");
        await _ayarlar.YazAsync(Anahtar(subeId), ayar);
        await _ayarlar.YazAsync(KdvAnahtari(subeId), ekran.Kategoriler.ToDictionary(k => k.Id, k => k.Kdv));
        await _isBirimi.KaydetAsync();
    }

    public Task<PosSonucu> ServisKontrolAsync(string servisUrl) => Adres(servisUrl) is { } adres
        ? _pos.ServisKontrolAsync(adres)
        : Task.FromResult(new PosSonucu(false, AdresHatasi));

    /// <summary>
    /// Bu ödemenin tutarını siparişin satırlarıyla cihaza gönderir; POS kapalıysa göndermez ve false döner.
    /// Cihaz reddederse mesajıyla UygulamaHatasi fırlatır (ödeme kaydedilmez).
    /// </summary>
    public async Task<bool> SatisGonderAsync(Guid subeId, Guid siparisId, OdemeTipi tip, Para tutar)
    {
        var ayar = await AyarAsync(subeId);
        if (!ayar.Aktif) return false;
        var siparis = await _siparisler.GetirAsync(siparisId) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");
        var kdvler = await KdvlerAsync(subeId);
        var kod = tip switch
        {
            OdemeTipi.Nakit => ayar.NakitKodu,
            OdemeTipi.KrediKarti => ayar.KartKodu,
            OdemeTipi.YemekKarti => ayar.YemekKartiKodu,
            _ => null,
        };
        var istek = new PosSatisIstegi(kod, Kalemler(siparis, tutar, k => kdvler.GetValueOrDefault(k, ayar.VarsayilanKdv)));
        var sonuc = await _pos.SatisAsync(ayar.ServisUrl, ayar.ZamanAsimiSn, istek);
        if (!sonuc.Basarili) throw new UygulamaHatasi(sonuc.Mesaj);
        return true;
    }

    // Geçerli bir http adresi değilse null. Sondaki "/" istemcinin eklediği yolu bozar (//complete-sale).
    private static string? Adres(string url)
    {
        url = url.Trim().TrimEnd('/');
        return Uri.TryCreate(url, UriKind.Absolute, out var adres) && adres.Scheme is "http" or "https" ? url : null;
    }

    // Parçalı ödemede satırlar bu ödemenin tutarına oranlanır; kuruş farkı son satıra yazılır.
    private static List<PosSatisKalemi> Kalemler(Siparis siparis, Para tutar, Func<Guid, int> kdv)
    {
        var netler = siparis.KalemNetTutarlari();
        var satirlar = siparis.Kalemler.Where(k => netler[k.Id].Tutar > 0).ToList();
        var toplam = Para.Topla(satirlar.Select(k => netler[k.Id])).Tutar;
        var kalan = tutar;
        var sonuc = new List<PosSatisKalemi>();
        for (var i = 0; i < satirlar.Count; i++)
        {
            var k = satirlar[i];
            var pay = i == satirlar.Count - 1 ? kalan : new Para(netler[k.Id].Tutar * tutar.Tutar / toplam);
            kalan -= pay;
            // Birim fiyat kuruşa bölünmüyorsa satır tek adet olarak gider ki cihazın toplamı tutmaya devam etsin.
            var birim = pay.Tutar / k.Adet;
            sonuc.Add(birim == decimal.Round(birim, 2)
                ? new(k.Id.ToString(), k.UrunAdi, birim, k.Adet, kdv(k.KategoriId))
                : new(k.Id.ToString(), $"{k.Adet} x {k.UrunAdi}", pay.Tutar, 1, kdv(k.KategoriId)));
        }
        return sonuc;
    }
}
