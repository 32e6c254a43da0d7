/*
 * Loads and saves products for the product form, translating between id links in the domain and
 * name links in the form. TumUrunlerAsync flattens each Urun into an UrunKaydi, turning size and
 * option ids into names and folding each option's extra materials into recipe rows.
 * UrunKaydetAsync goes the other way. It clears the configuration, adds options, then sizes, then
 * recipe lines, turns names back into ids, and commits once.
 */
using System.Globalization;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>
/// Ürün formu. Boy ve reçete satırları seçeneklerine, reçete satırları boylarına adlarıyla bağlanır;
/// boş ad "hepsinde" demektir. Ekstralar null ise (eski kayıt) bütün ekstralar seçilebilir.
/// </summary>
public sealed record UrunKaydi(
    Guid? Id, string Ad, Guid KategoriId, Para Fiyat, bool Aktif, IReadOnlyList<ReceteSatiriGirdisi> Recete,
    IReadOnlyList<BoyGirdisi> Boylar, IReadOnlyList<string> Secenekler, string? Fotograf, IReadOnlyList<Guid>? Ekstralar);

public sealed record BoyGirdisi(string Ad, Para Fiyat, string? SecenekAdi);

public sealed record ReceteSatiriGirdisi(
    Guid StokKalemiId, decimal Miktar, string? BoyAdi, string? SecenekAdi, IReadOnlyList<Guid>? Alternatifler);

/// <summary>Ürün yönetimi: ürünün kategorisi, fiyatı, boyları, seçenekleri, reçetesi ve ekstraları.</summary>
public sealed class KatalogYonetimServisi
{
    private readonly IUrunDeposu _urunler;
    private readonly IKategoriDeposu _kategoriler;
    private readonly IStokDeposu _stoklar;
    private readonly IIsBirimi _isBirimi;

    public KatalogYonetimServisi(IUrunDeposu urunler, IKategoriDeposu kategoriler, IStokDeposu stoklar, IIsBirimi isBirimi)
    {
        _urunler = urunler;
        _kategoriler = kategoriler;
        _stoklar = stoklar;
        _isBirimi = isBirimi;
    }

    /// <summary>
    /// Pasifler dahil bütün ürünler. Seçeneğin ek malzemeleri o seçeneğin reçete satırı olarak gelir;
    /// kaydedilince öyle saklanır (satışta aynı sarfiyat).
    /// </summary>
    public async Task<IReadOnlyList<UrunKaydi>> TumUrunlerAsync(Guid subeId)
        => [.. (await _urunler.TumuAsync(subeId)).Select(u =>
        {
            // A missing or unknown id gives null, which the form reads as "all".
            string? BoyAdi(Guid? id) => u.Boylar.FirstOrDefault(b => b.Id == id)?.Ad;
            string? SecenekAdi(Guid? id) => u.Secenekler.FirstOrDefault(s => s.Id == id)?.Ad;
            // An option's extra materials are appended after the plain recipe rows and carry that
            // option's id. On save they come back as ordinary recipe lines tied to that option.
            var recete = u.Recete.Select(r => (Kalem: r, SecenekId: r.SecenekId))
                .Concat(u.Secenekler.SelectMany(s => s.EkMalzemeler.Select(m => (Kalem: m, SecenekId: (Guid?)s.Id))))
                .Select(x => new ReceteSatiriGirdisi(x.Kalem.HammaddeId, x.Kalem.Miktar, BoyAdi(x.Kalem.BoyId),
                    SecenekAdi(x.SecenekId), x.Kalem.Alternatifler));
            // Sizes are sorted by price here as well, so the form order follows price, not
            // storage.
            return new UrunKaydi(u.Id, u.Ad, u.KategoriId, u.Fiyat, u.Aktif, [.. recete],
                [.. u.Boylar.OrderBy(b => b.Fiyat).Select(b => new BoyGirdisi(b.Ad, b.Fiyat, SecenekAdi(b.SecenekId)))],
                [.. u.Secenekler.Select(s => s.Ad)], u.FotografYolu, u.Ekstralar);
        })];

    /// <summary>Kategoriyi listenin sonuna ekler.</summary>
    public async Task<Guid> KategoriEkleAsync(Guid subeId, string ad)
    {
        var mevcut = await _kategoriler.TumuAsync(subeId);
        // The new category gets the next Sira after the highest one, or 1 when the branch has
        // none. For example, Sira values 1, 2 and 5 give 6.
        var kategori = new Kategori(subeId, ad, mevcut.Count == 0 ? 1 : mevcut.Max(k => k.Sira) + 1);
        await _kategoriler.EkleAsync(kategori);
        await _isBirimi.KaydetAsync();
        return kategori.Id;
    }

    /// <summary>Ürünü ekler ya da düzenler; boy, seçenek ve reçete formdakiyle baştan kurulur.</summary>
    public async Task<Guid> UrunKaydetAsync(Guid subeId, UrunKaydi kayit)
    {
        Urun urun;
        if (kayit.Id is { } id)
        {
            urun = await _urunler.BulAsync(id);
            urun.Duzenle(kayit.Ad, kayit.KategoriId, kayit.Fiyat);
        }
        else
        {
            urun = new Urun(subeId, kayit.Ad, kayit.KategoriId, kayit.Fiyat);
            await _urunler.EkleAsync(urun);
        }

        // Everything below rebuilds options, sizes and recipe from the form, so anything not in
        // the form is dropped. Options come first because sizes and recipe lines look up option
        // names in this list.
        urun.YapilandirmayiTemizle();
        var secenekler = kayit.Secenekler.Select(ad => new UrunSecenegi(ad)).ToList();
        secenekler.ForEach(s => urun.SecenekEkle(s));
        // A blank name maps to null, meaning all options. A name with no matching option throws
        // before KaydetAsync. If two options share a name, the first one is used.
        Guid? SecenekId(string? ad) => string.IsNullOrWhiteSpace(ad) ? null
            : secenekler.FirstOrDefault(s => Ayni(s.Ad, ad))?.Id ?? throw new UygulamaHatasi($"{ad} seçeneği üründe yok.");

        // Sizes are created before the recipe loop because BoyBul needs these Boy objects and
        // their ids.
        var boylar = kayit.Boylar.Select(b => new Boy(b.Ad, b.Fiyat, SecenekId(b.SecenekAdi))).ToList();
        boylar.ForEach(b => urun.BoyEkle(b));

        // Stock items are fetched in one call. Each recipe line takes its Birim from the stock
        // item, not from the form.
        var stoklar = await _stoklar.GetirAsync(kayit.Recete.Select(r => r.StokKalemiId));
        foreach (var r in kayit.Recete)
        {
            var secenekId = SecenekId(r.SecenekAdi);
            // A recipe row whose StokKalemiId is not found throws instead of adding a line without
            // a unit.
            var birim = stoklar.GetValueOrDefault(r.StokKalemiId)?.Birim ?? throw new UygulamaHatasi("Reçetedeki bir malzeme bulunamadı.");
            urun.ReceteKalemiEkle(new ReceteKalemi(r.StokKalemiId, r.Miktar, birim,
                BoyBul(boylar, r.BoyAdi, secenekId)?.Id, secenekId, r.Alternatifler));
        }

        // A null Ekstralar skips EkstralariAyarla, so this method does not change the stored
        // extras setting.
        if (kayit.Ekstralar is { } ekstralar) urun.EkstralariAyarla(ekstralar);
        // A blank photo path removes the photo.
        if (string.IsNullOrWhiteSpace(kayit.Fotograf)) urun.FotografKaldir(); else urun.FotografAta(kayit.Fotograf);
        if (kayit.Aktif) urun.AktifYap(); else urun.PasifYap();
        await _isBirimi.KaydetAsync();
        return urun.Id;
    }

    /// <summary>Adı tutan boylardan önce satırın seçeneğine bağlı olanı, sonra bütün seçeneklerdekini seçer.</summary>
    private static Boy? BoyBul(List<Boy> boylar, string? ad, Guid? secenekId)
    {
        // A blank size name means the line applies to every size.
        if (string.IsNullOrWhiteSpace(ad)) return null;
        var adaylar = boylar.Where(b => Ayni(b.Ad, ad)).ToList();
        // Among same-named sizes the order is: one tied to the line's option, then one with no
        // option, then any. For example, sizes Büyük (option A) and Büyük (no option) with a line
        // for option B pick the second. No match at all throws.
        return adaylar.FirstOrDefault(b => secenekId is not null && b.SecenekId == secenekId)
            ?? adaylar.FirstOrDefault(b => b.SecenekId is null) ?? adaylar.FirstOrDefault()
            ?? throw new UygulamaHatasi($"Reçetedeki {ad} boyu üründe yok.");
    }

    private static bool Ayni(string a, string b) => Anahtar(a) == Anahtar(b);

    /// <summary>
    /// Trimming and upper-casing in the current culture make " büyük" and "BÜYÜK" the same key. The
    /// result depends on the machine's culture settings.
    /// </summary>
    private static string Anahtar(string ad) => ad.Trim().ToUpper(CultureInfo.CurrentCulture);
}
