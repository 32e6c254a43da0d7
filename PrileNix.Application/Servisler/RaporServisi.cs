/*
 * Builds the report summary for one branch over a range of days from its paid orders. Each order
 * line becomes one share (Pay) holding the closing hour, category, product, cashier, the quantity
 * left after returns, the net amount less refunds, and the cost of its recorded consumption at
 * purchase price. Net revenue, cost, the 24 hourly points and the category, product and staff rows
 * are all sums over that one share list, so their totals agree with each other. Payments are
 * grouped separately from the orders' payment records, net of refunded amounts.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Seçilen dönemin özeti. SaatNoktalari 24 saattir (indeks = saat); listeler tutara göre büyükten küçüğe;
/// Personel adisyonu açan kullanıcıya göredir.
/// </summary>
public sealed record RaporOzeti(
    Para NetCiro, int AdisyonSayisi, Para OrtalamaAdisyon, Para Maliyet, Para Kar, int KritikStokSayisi,
    IReadOnlyList<OdemeDilimi> Odemeler, IReadOnlyList<ZamanNoktasi> SaatNoktalari,
    IReadOnlyList<RaporSatiri> Kategoriler, IReadOnlyList<RaporSatiri> Urunler, IReadOnlyList<RaporSatiri> Personel);

/// <summary>
/// Anahtar is the key payments are grouped by; Ad is the display name OdemeAdlari gives for that
/// key.
/// </summary>
public sealed record OdemeDilimi(string Anahtar, string Ad, Para Tutar);

/// <summary>
/// One hourly bucket; Kar is Ciro minus Maliyet, as produced by Topla.
/// </summary>
public sealed record ZamanNoktasi(int Saat, int Adet, Para Ciro, Para Maliyet, Para Kar);

/// <summary>
/// Kar is always Tutar minus Maliyet, computed in Topla.
/// </summary>
public sealed record RaporSatiri(string Ad, int Adet, Para Tutar, Para Maliyet, Para Kar);

/// <summary>Özet ve rapor ekranları: ödenmiş adisyonlardan ciro, maliyet, kâr, ödeme dağılımı, saatler, kategoriler, ürünler ve personel.</summary>
public sealed class RaporServisi
{
    /// <summary>
    /// Repositories are read on each call; the service keeps no other state between reports.
    /// </summary>
    private readonly ISiparisDeposu _siparisler;
    private readonly IStokDeposu _stoklar;
    private readonly IKategoriDeposu _kategoriler;
    private readonly IUrunDeposu _urunler;
    private readonly IKullaniciDeposu _kullanicilar;

    public RaporServisi(ISiparisDeposu siparisler, IStokDeposu stoklar, IKategoriDeposu kategoriler, IUrunDeposu urunler,
        IKullaniciDeposu kullanicilar)
    {
        _siparisler = siparisler;
        _stoklar = stoklar;
        _kategoriler = kategoriler;
        _urunler = urunler;
        _kullanicilar = kullanicilar;
    }

    // Bir satırın dönemdeki payı: iadeler düşülmüş adet, net tutar ve kayıtlı sarfiyatın alış fiyatıyla maliyeti.
    private sealed record Pay(int Saat, Guid KategoriId, Guid UrunId, string UrunAdi, Guid KasiyerId, int Adet, Para Tutar, Para Maliyet);

    /// <summary>bas ve bit yerel günlerdir, ikisi de dahil.</summary>
    public async Task<RaporOzeti> OzetAsync(Guid subeId, DateOnly bas, DateOnly bit)
    {
        // GunAraligi turns the two inclusive local days into the Baslangic/Bitis bounds the
        // paid-order query takes.
        var aralik = new GunAraligi(bas, bit);
        var siparisler = await _siparisler.OdenmisSiparislerAsync(subeId, aralik.Baslangic, aralik.Bitis);
        var stoklar = await _stoklar.TumuAsync(subeId);
        // Purchase price per stock item id, used to price each line's recorded consumption.
        var alis = stoklar.ToDictionary(s => s.Id, s => s.AlisFiyati);

        var paylar = siparisler.SelectMany(s =>
        {
            var netler = s.KalemNetTutarlari();
            // The hour is the local hour of the closing time. Cost is scaled to the quantity still
            // kept: a line of 4 with 1 returned whose consumption costs 20 gets 20 * 3 / 4 = 15.
            // The amount is the line's net share minus what was refunded on it.
            return s.Kalemler.Select(k => new Pay(s.KapanisZamani!.Value.LocalDateTime.Hour, k.KategoriId, k.UrunId, k.UrunAdi,
                s.KasiyerId, k.KalanAdet, netler[k.Id] - k.IadeEdilenTutar,
                new Para(k.Sarfiyat.Sum(d => alis.GetValueOrDefault(d.StokKalemiId).Tutar * d.Miktar) * k.KalanAdet / k.Adet)));
        }).ToList();

        var netCiro = Para.Topla(paylar.Select(p => p.Tutar));
        var maliyet = Para.Topla(paylar.Select(p => p.Maliyet));
        // Refunded amounts are subtracted per payment, slices that come to zero are dropped, and
        // the largest slice comes first.
        var odemeler = siparisler.SelectMany(s => s.Odemeler).GroupBy(o => o.Anahtar)
            .Select(g => new OdemeDilimi(g.Key, OdemeAdlari.Ad(g.Key), Para.Topla(g.Select(o => o.Tutar - o.IadeEdilen))))
            .Where(o => !o.Tutar.SifirMi).OrderByDescending(o => o.Tutar).ToList();
        // Every hour from 0 to 23 gets a point even with no sales, so the list index equals the
        // hour.
        var saatler = Enumerable.Range(0, 24).Select(saat =>
        {
            var s = Topla(saat.ToString(), paylar.Where(p => p.Saat == saat));
            return new ZamanNoktasi(saat, s.Adet, s.Tutar, s.Maliyet, s.Kar);
        }).ToList();

        var kategoriAdlari = (await _kategoriler.TumuAsync(subeId)).ToDictionary(k => k.Id, k => k.Ad);
        var urunAdlari = (await _urunler.TumuAsync(subeId)).ToDictionary(u => u.Id, u => u.Ad);
        // Categories no longer found by id are reported under "Bilinmeyen kategori".
        var kategoriler = paylar.GroupBy(p => p.KategoriId)
            .Select(g => Topla(kategoriAdlari.GetValueOrDefault(g.Key) ?? "Bilinmeyen kategori", g));
        // A product missing from the catalogue keeps the name stored on its first order line.
        var urunler = paylar.GroupBy(p => p.UrunId)
            .Select(g => Topla(urunAdlari.GetValueOrDefault(g.Key) ?? g.First().UrunAdi, g));
        var personelAdlari = (await _kullanicilar.TumuAsync(subeId)).ToDictionary(k => k.Id, k => k.Ad);
        // Staff rows group by the order's cashier; unknown ids become "Bilinmeyen kullanıcı".
        var personel = paylar.GroupBy(p => p.KasiyerId)
            .Select(g => Topla(personelAdlari.GetValueOrDefault(g.Key) ?? "Bilinmeyen kullanıcı", g));

        // The average divides net revenue by the order count, e.g. 1000 over 8 orders gives 125;
        // with no orders it is Para.Sifir, avoiding a division by zero. Only active stock items
        // count as critical.
        return new RaporOzeti(netCiro, siparisler.Count,
            siparisler.Count == 0 ? Para.Sifir : new Para(netCiro.Tutar / siparisler.Count),
            maliyet, netCiro - maliyet, stoklar.Count(s => s.Aktif && s.KritikMi), odemeler, saatler,
            [.. kategoriler.OrderByDescending(s => s.Tutar)], [.. urunler.OrderByDescending(s => s.Tutar)],
            [.. personel.OrderByDescending(s => s.Tutar)]);
    }

    /// <summary>
    /// The shares are listed once so the three sums below walk the group a single time.
    /// </summary>
    private static RaporSatiri Topla(string ad, IEnumerable<Pay> paylar)
    {
        var liste = paylar.ToList();
        var tutar = Para.Topla(liste.Select(p => p.Tutar));
        var maliyet = Para.Topla(liste.Select(p => p.Maliyet));
        return new RaporSatiri(ad, liste.Sum(p => p.Adet), tutar, maliyet, tutar - maliyet);
    }
}
