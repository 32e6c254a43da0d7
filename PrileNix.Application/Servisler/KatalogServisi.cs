/*
 * Builds the read models of the sales screen: active categories, all extras with their quantity
 * text, products on sale with recipe, sizes and options, and the UrunSecimi for a product-card
 * choice. SatistakiUrunlerAsync loads the stock items for every recipe ingredient and alternative
 * in one call. It reuses that map to name them.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;

namespace PrileNix.Application.Servisler;

/// <summary>Satış ekranının ve ürün yönetiminin okuduğu katalog.</summary>
public sealed class KatalogServisi
{
    private readonly IKategoriDeposu _kategoriler;
    private readonly IUrunDeposu _urunler;
    private readonly IEkstraDeposu _ekstralar;
    private readonly IStokDeposu _stoklar;

    public KatalogServisi(IKategoriDeposu kategoriler, IUrunDeposu urunler, IEkstraDeposu ekstralar, IStokDeposu stoklar)
    {
        _kategoriler = kategoriler;
        _urunler = urunler;
        _ekstralar = ekstralar;
        _stoklar = stoklar;
    }

    /// <summary>Aktif kategoriler, sıra ve ada göre.</summary>
    public async Task<IReadOnlyList<KategoriOzeti>> KategorilerAsync(Guid subeId)
        => [.. (await _kategoriler.TumuAsync(subeId)).Where(k => k.Aktif).Select(k => new KategoriOzeti(k.Id, k.Ad))];

    public async Task<IReadOnlyList<EkstraOzeti>> EkstralarAsync()
        => [.. (await _ekstralar.TumuAsync())
            .Select(e => new EkstraOzeti(e.Id, e.Ad, e.GrupAdi, e.Fiyat, BirimMetni.Yaz(e.Miktar, e.Birim)))];

    /// <summary>Satıştaki ürünler: aktif ve kategorisi pasif olmayan.</summary>
    public async Task<IReadOnlyList<UrunOzeti>> SatistakiUrunlerAsync(Guid subeId)
    {
        // A product is kept unless its category is in the passive set, so a product whose
        // KategoriId matches no category still appears.
        var pasifKategoriler = (await _kategoriler.TumuAsync(subeId)).Where(k => !k.Aktif).Select(k => k.Id).ToHashSet();
        var urunler = (await _urunler.AktifUrunlerAsync(subeId)).Where(u => !pasifKategoriler.Contains(u.KategoriId)).ToList();
        var ekstraIdleri = (await _ekstralar.TumuAsync()).Select(e => e.Id).ToList();
        // One lookup covers the main ingredient and every alternative of every recipe line. The
        // sequence can hold the same id more than once.
        var stoklar = await _stoklar.GetirAsync(urunler.SelectMany(u => u.Recete).SelectMany(k => k.Alternatifler.Append(k.HammaddeId)));
        // An id missing from the map shows as "Bilinmeyen malzeme" instead of failing the whole
        // list.
        string Ad(Guid id) => stoklar.TryGetValue(id, out var s) ? s.Ad : "Bilinmeyen malzeme";

        return [.. urunler.Select(u =>
        {
            // A null Ekstralar list means every extra is allowed. The "?? true" below then counts
            // any defined extra toward opening the card, while an empty list counts none.
            IReadOnlyList<Guid>? tanimliEkstralar = u.Ekstralar;
            var recete = u.Recete.Select(k => new ReceteKalemiOzeti(
                k.Id, Ad(k.HammaddeId), BirimMetni.Yaz(k.Miktar, k.Birim),
                [.. k.Alternatifler.Select(a => new AlternatifOzeti(a, Ad(a)))], k.BoyId, k.SecenekId)).ToList();
            // Seçilecek bir şey varsa (boy, seçenek, değişen malzeme, ekstra) kart açılır.
            var kartAcilir = u.Boylar.Count > 0 || u.Secenekler.Count > 0 || recete.Any(r => r.Alternatifler.Count > 0)
                || ekstraIdleri.Any(id => tanimliEkstralar?.Contains(id) ?? true);
            // Sizes reach the screen sorted by price, cheapest first.
            return new UrunOzeti(u.Id, u.Ad, u.KategoriId, u.Fiyat, kartAcilir,
                [.. u.Boylar.OrderBy(b => b.Fiyat).Select(b => new UrunBoyOzeti(b.Id, b.Ad, b.Fiyat, b.SecenekId))],
                [.. u.Secenekler.Select(s => new UrunSecenekOzeti(s.Id, s.Ad))],
                recete, tanimliEkstralar);
        })];
    }

    /// <summary>Ürün kartındaki seçimden alanın satış seçimini kurar; ekstralar katalogdan okunur.</summary>
    public async Task<UrunSecimi> SecimOlusturAsync(
        Guid? boyId, Guid? secenekId, IReadOnlyDictionary<Guid, Guid> malzemeDegisimleri, IReadOnlyCollection<Guid> ekstraIdleri)
    {
        // An empty request skips the store call completely.
        var ekstralar = ekstraIdleri.Count == 0 ? [] : await _ekstralar.GetirAsync(ekstraIdleri);
        // Comparing against the distinct count lets duplicate ids pass. For example, [A, A] with A
        // still defined gives 1 == 1. An id the store no longer returns makes the counts differ
        // and throws.
        if (ekstralar.Count != ekstraIdleri.Distinct().Count())
            throw new UygulamaHatasi("Seçilen ekstralardan biri artık tanımlı değil.");
        return new UrunSecimi(boyId, secenekId, malzemeDegisimleri, [.. ekstralar.Select(e => new EkstraSecimi(e))]);
    }
}
