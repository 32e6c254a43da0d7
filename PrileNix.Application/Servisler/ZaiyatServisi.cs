/*
 * Waste (spoilage) recording for a branch. The reason list is stored as a setting with built-in
 * defaults. The form gets active products with their sizes and options, plus active raw materials.
 * The listing filters records by local-day range and reason, and values them at the current
 * purchase prices. Entry builds a ZaiyatKaydi for a raw material directly or for a product through
 * its recipe, deducts stock, adds the record and saves once.
 */
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Servisler;

public sealed record ZaiyatSebebi(string Ad, bool Aktif);

public sealed record SecimOgesi(Guid Id, string Ad);

/// <summary>Zaiyat formunda seçilebilen ürün ya da hammadde; Birim yalnız hammaddede dolu.</summary>
public sealed record ZaiyatKalemi(
    Guid Id, string Ad, ZaiyatHedefi Hedef, Birim? Birim, string MiktarBirimi,
    IReadOnlyList<SecimOgesi> Boylar, IReadOnlyList<SecimOgesi> Secenekler)
{
    public bool BoyVar => Boylar.Count > 0;
    public bool SecenekVar => Secenekler.Count > 0;
}

/// <summary>Zaiyat listesinin satırı; Maliyet düşülen stokların alış fiyatıyla.</summary>
public sealed record ZaiyatSatiri(
    Guid Id, DateTimeOffset Zaman, ZaiyatHedefi Hedef, string Ad, string MiktarMetni, string Sebep, string? Aciklama, Para Maliyet);

public sealed record ZaiyatListesi(IReadOnlyList<ZaiyatSatiri> Satirlar, Para Toplam);

/// <summary>Zaiyat (fire) girişi, listesi ve şubenin zaiyat sebepleri (ayar olarak tutulur).</summary>
public sealed class ZaiyatServisi
{
    /// <summary>
    /// Used whenever the branch has no stored reason list; every default reason is active.
    /// </summary>
    private static readonly IReadOnlyList<ZaiyatSebebi> VarsayilanSebepler =
        [.. new[] { "Bozulma", "Dökülme / kırılma", "Tarihi geçmiş", "Hatalı hazırlama", "Personel tüketimi" }
            .Select(ad => new ZaiyatSebebi(ad, true))];

    private readonly IZaiyatDeposu _zaiyatlar;
    private readonly IStokDeposu _stoklar;
    private readonly IUrunDeposu _urunler;
    private readonly IVardiyaDeposu _vardiyalar;
    private readonly IAyarDeposu _ayarlar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public ZaiyatServisi(IZaiyatDeposu zaiyatlar, IStokDeposu stoklar, IUrunDeposu urunler, IVardiyaDeposu vardiyalar,
        IAyarDeposu ayarlar, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _zaiyatlar = zaiyatlar;
        _stoklar = stoklar;
        _urunler = urunler;
        _vardiyalar = vardiyalar;
        _ayarlar = ayarlar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    private static string SebepAnahtari(Guid subeId) => "zaiyat-sebepleri:" + subeId;

    /// <summary>
    /// sadeceAktif: true → zaiyat formu için kullanılabilir (aktif) sebepler;
    /// false → yönetim ve liste süzgeci için pasifler de dahil, aktifliğiyle.
    /// </summary>
    public async Task<IReadOnlyList<ZaiyatSebebi>> SebepleriGetirAsync(Guid subeId, bool sadeceAktif)
    {
        var sebepler = await _ayarlar.OkuAsync(SebepAnahtari(subeId), VarsayilanSebepler);
        // When inactive reasons are wanted too, the stored list is returned as it is.
        return sadeceAktif ? [.. sebepler.Where(s => s.Aktif)] : sebepler;
    }

    public async Task SebepEkleAsync(Guid subeId, string ad)
    {
        // A null name is treated as empty, and surrounding spaces are removed before checking.
        var yeni = (ad ?? "").Trim();
        if (yeni.Length == 0)
            throw new UygulamaHatasi("Sebebin adını yazın.");
        var sebepler = await SebepleriGetirAsync(subeId, sadeceAktif: false);
        // The duplicate check ignores case under the current culture and includes inactive
        // reasons. For example, "bozulma" is rejected while "Bozulma" exists, even if that reason
        // is disabled.
        if (sebepler.Any(s => string.Equals(s.Ad, yeni, StringComparison.CurrentCultureIgnoreCase)))
            throw new UygulamaHatasi("Bu sebep zaten listede.");
        // The whole list is written with the new active reason at the end. The first change
        // therefore stores the default list for the branch.
        await SebepleriYazAsync(subeId, [.. sebepler, new ZaiyatSebebi(yeni, true)]);
    }

    public async Task SebepDurumuAsync(Guid subeId, string ad, bool aktif)
    {
        var sebepler = await SebepleriGetirAsync(subeId, sadeceAktif: false);
        // Names must match exactly. An unknown name leaves the list unchanged, but the list is
        // still written.
        await SebepleriYazAsync(subeId, [.. sebepler.Select(s => s.Ad == ad ? s with { Aktif = aktif } : s)]);
    }

    /// <summary>Satıştaki ürünler; boy ve seçenekleriyle.</summary>
    public async Task<IReadOnlyList<ZaiyatKalemi>> UrunleriGetirAsync(Guid subeId)
        => [.. (await _urunler.AktifUrunlerAsync(subeId)).Select(u => new ZaiyatKalemi(u.Id, u.Ad, ZaiyatHedefi.Urun, null, "adet",
            [.. u.Boylar.OrderBy(b => b.Fiyat).Select(b => new SecimOgesi(b.Id,
                u.Secenekler.FirstOrDefault(s => s.Id == b.SecenekId) is { } s ? $"{b.Ad} ({s.Ad})" : b.Ad))],
            [.. u.Secenekler.Select(s => new SecimOgesi(s.Id, s.Ad))]))];

    public async Task<IReadOnlyList<ZaiyatKalemi>> HammaddeleriGetirAsync(Guid subeId)
        => [.. (await _stoklar.TumuAsync(subeId)).Where(s => s.Aktif)
            .Select(s => new ZaiyatKalemi(s.Id, s.Ad, ZaiyatHedefi.Hammadde, s.Birim, BirimMetni.Kisaltma(s.Birim), [], []))];

    /// <summary>Seçilen dönemin (yerel günler, iki uç dahil) zaiyatları, yeniden eskiye; sebep null ise hepsi.</summary>
    public async Task<ZaiyatListesi> ListeAsync(Guid subeId, DateOnly bas, DateOnly bit, string? sebep = null)
    {
        var aralik = new GunAraligi(bas, bit);
        // All records for the branch are loaded and filtered in memory, and the reason is compared
        // exactly.
        var kayitlar = (await _zaiyatlar.TumuAsync(subeId))
            .Where(z => aralik.Icinde(z.Zaman) && (sebep is null || z.Sebep == sebep)).ToList();
        // Cost uses each stock item's current purchase price, not the price at the time of the
        // waste, and a missing item counts as zero. For example, 0.5 of an item priced 120 costs
        // 60.
        var stoklar = await _stoklar.GetirAsync(kayitlar.SelectMany(z => z.Dusumler).Select(d => d.StokKalemiId));
        var satirlar = kayitlar.Select(z => new ZaiyatSatiri(z.Id, z.Zaman, z.Hedef, z.HedefAdi,
            BirimMetni.Yaz(z.Miktar, z.Hedef == ZaiyatHedefi.Urun ? Birim.Adet : z.Dusumler[0].Birim), z.Sebep, z.Aciklama,
            Para.Topla(z.Dusumler.Select(d => (stoklar.GetValueOrDefault(d.StokKalemiId)?.AlisFiyati ?? Para.Sifir) * d.Miktar))))
            .ToList();
        return new ZaiyatListesi(satirlar, Para.Topla(satirlar.Select(s => s.Maliyet)));
    }

    /// <summary>
    /// Zaiyatı kaydeder ve stoktan düşer: hammadde doğrudan, ürün reçetesinden. Ürün zaiyatı tam adettir;
    /// sebep gerekir, açıklama isteğe bağlıdır (alanın kuralı).
    /// </summary>
    public async Task GirAsync(Guid subeId, Guid kullaniciId, ZaiyatHedefi hedef, Guid hedefId, Guid? boyId, Guid? secenekId,
        decimal miktar, string sebep, string aciklama)
    {
        // Waste can be entered without an open shift, in which case the shift id is null.
        var vardiyaId = (await _vardiyalar.AcikVardiyaAsync(subeId))?.Id;
        var simdi = _zaman.Simdi;

        ZaiyatKaydi kayit;
        if (hedef == ZaiyatHedefi.Hammadde)
            kayit = ZaiyatKaydi.HammaddeZaiyati(await _stoklar.BulAsync(hedefId), miktar, sebep, aciklama,
                kullaniciId, vardiyaId, simdi);
        else
        {
            // Product waste must be a whole number that fits an int for the cast below. For
            // example, 2.5 is rejected and 3 becomes 3.
            if (!decimal.IsInteger(miktar) || Math.Abs(miktar) > int.MaxValue)
                throw new UygulamaHatasi("Ürün zaiyatı tam adet olarak girilir.");
            var urun = await _urunler.BulAsync(hedefId);
            // The size and option check runs only when the size id matches one of the product's
            // sizes.
            if (urun.Boylar.FirstOrDefault(b => b.Id == boyId) is { } boy && !boy.SecenekleUyumlu(secenekId))
                throw new UygulamaHatasi($"{boy.Ad} boyu bu seçenekte yok.");
            kayit = ZaiyatKaydi.UrunZaiyati(urun, new UrunSecimi(boyId, secenekId), (int)miktar, sebep, aciklama,
                kullaniciId, vardiyaId, simdi);
        }
        // Deductions come from the built record, and their stock items are loaded in one batch and
        // reduced with the same timestamp as the record.
        kayit.StokDus(await _stoklar.GetirAsync(kayit.Dusumler.Select(d => d.StokKalemiId)), simdi);
        await _zaiyatlar.EkleAsync(kayit);
        await _isBirimi.KaydetAsync();
    }

    private async Task SebepleriYazAsync(Guid subeId, IReadOnlyList<ZaiyatSebebi> sebepler)
    {
        await _ayarlar.YazAsync(SebepAnahtari(subeId), sebepler);
        await _isBirimi.KaydetAsync();
    }
}
