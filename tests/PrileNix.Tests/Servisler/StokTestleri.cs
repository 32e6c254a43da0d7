/*
 * Covers raw materials, their categories and stock through the material, category, stock and
 * stock-management services, on a branch with the seeded catalogue. Tests save materials through
 * HammaddeKaydet, then check listings, filters, bulk counts, purchase invoices and the rule that a
 * material's unit cannot change. The count differences show the seeded stock: 1000 g of coffee,
 * 5000 ml of milk and 11 cups.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Tests.Servisler;

public sealed class StokTestleri
{
    /// <summary>
    /// A null id creates a material and returns its new id; an existing id edits that material.
    /// baslangic is the starting quantity.
    /// </summary>
    private static Task<Guid> HammaddeKaydet(Ortam o, Guid? id, string ad, Guid? kategoriId, Birim birim, decimal alis, decimal kritik, decimal baslangic, bool aktif = true)
        => o.Calistir((HammaddeServisi s) => s.KaydetAsync(o.SubeId, new HammaddeGirdisi(id, ad, kategoriId, birim, Para.TL(alis), kritik, baslangic, aktif)));
    private static Task<IReadOnlyList<HammaddeSatiri>> Hammaddeler(Ortam o, string ara, Guid? kategoriId, bool pasifler = false)
        => o.Calistir((HammaddeServisi s) => s.ListeAsync(o.SubeId, ara, kategoriId, pasifler));

    [Fact]
    public async Task Hammadde_ve_hammadde_kategorisi_eklenir_duzenlenir_listelenir_suzulur()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        Task<Guid> KategoriKaydet(Guid? id, string ad, bool aktif) => o.Calistir((HammaddeKategoriServisi s) => s.KaydetAsync(o.SubeId, id, ad, aktif));
        var sutUrunleri = await KategoriKaydet(null, "Süt ürünleri", true);
        // The inner call creates a category and returns its id. The outer call renames that same
        // category and deactivates it.
        await KategoriKaydet(await KategoriKaydet(null, "Ambalaj", true), "Ambalaj malzemesi", false);

        var krema = await HammaddeKaydet(o, null, "Krema", sutUrunleri, Birim.Mililitre, 0.2m, 200, 1000);
        // Editing with a starting quantity of 0 leaves stock unchanged. The listing still shows
        // 1000 ml for the renamed cream, and milk keeps its seeded 5000 ml.
        await HammaddeKaydet(o, krema, "Krema (%35)", sutUrunleri, Birim.Mililitre, 0.25m, 300, 0);
        await HammaddeKaydet(o, k.SutId, "Süt", sutUrunleri, Birim.Mililitre, 0.04m, 500, 0);
        await HammaddeKaydet(o, k.BardakId, "Bardak", null, Birim.Adet, 1, 10, 0, aktif: false);

        Assert.Equal([("Ambalaj malzemesi", false), ("Süt ürünleri", true)],
            (await o.Calistir((HammaddeKategoriServisi s) => s.ListeAsync(o.SubeId))).Select(x => (x.Ad, x.Aktif)));
        Assert.Equal([("Krema (%35)", "1000 ml", 0.25m, 300m), ("Süt", "5000 ml", 0.04m, 500m)],
            (await Hammaddeler(o, "", sutUrunleri)).Select(h => (h.Ad, h.MiktarMetni, h.AlisFiyati.Tutar, h.KritikSeviye)));
        // The search "bar" matches Bardak only when inactive materials are included, because
        // Bardak was deactivated above.
        Assert.Empty(await Hammaddeler(o, "bar", null));
        Assert.False(Assert.Single(await Hammaddeler(o, "bar", null, pasifler: true)).Aktif);
    }

    [Fact]
    public async Task Stok_seviyeleriyle_listelenir_sayim_tutan_eksik_fazla_gosterir_kalem_eklenir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);

        // Each count is compared with the system quantity. Coffee at 1000 matches, milk at 4800
        // against 5000 is 200 short, and cups at 15 against 11 are 4 over. One count record is
        // stored for each item under the given person's name.
        var sonuclar = await o.Calistir((StokServisi s) => s.TopluSayimAsync(
            [new(k.KahveId, 1000), new(k.SutId, 4800), new(k.BardakId, 15)], "Ayşe"));
        Assert.Equal([("Kahve", true, false, 0m), ("Süt", false, true, -200m), ("Bardak", false, false, 4m)],
            sonuclar.Select(x => (x.StokAdi, x.Tutuyor, x.Eksik, x.Fark)));
        Assert.Equal(3, (await o.Oku(s => s.GetRequiredService<ISayimDeposu>().SonlarAsync(o.SubeId, 9))).Count(x => x.Kisi == "Ayşe"));

        // Cinnamon is added with 250 g and a critical level of 300, so it is listed as critical.
        // The listing also shows that the count replaced cup and milk stock with the counted
        // amounts.
        await o.Calistir((StokYonetimServisi s) => s.EkleAsync(o.SubeId, "Tarçın", Birim.Gram, 250, 300, Para.TL(0.5m)));
        var liste = await o.Calistir((StokYonetimServisi s) => s.ListeAsync(o.SubeId));
        Assert.Equal([("Bardak", "15 adet", false), ("Süt", "4800 ml", false), ("Tarçın", "250 g", true)],
            liste.Where(x => x.Ad is "Bardak" or "Süt" or "Tarçın").Select(x => (x.Ad, x.MiktarMetni, x.Kritik)));
    }

    [Fact]
    public async Task Alis_faturasi_kalemleri_stogu_artirir_alis_fiyatini_gunceller()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        // Invoice lines add to stock: milk becomes 5000 + 2000 = 7000 ml and coffee 1000 + 500 =
        // 1500 g. The coffee purchase price becomes 0.9.
        await o.Calistir((StokYonetimServisi s) => s.FaturaGirAsync(o.SubeId, "A-17", "Toptancı", new DateOnly(2025, 5, 1),
            [new(k.SutId, 2000, Para.TL(0.04m)), new(k.KahveId, 500, Para.TL(0.9m))], true));

        var stok = await o.Calistir((StokYonetimServisi s) => s.ListeAsync(o.SubeId));
        Assert.Equal([("Kahve", "1500 g", 0.9m), ("Süt", "7000 ml", 0.04m)],
            stok.Where(x => x.Ad is "Kahve" or "Süt").Select(x => (x.Ad, x.MiktarMetni, x.AlisFiyati.Tutar)));
    }

    [Fact]
    public async Task Hammaddenin_birimi_degistirilemez()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        // Milk is stored in millilitres, so saving it in grams fails with an application error
        // carrying the shown message.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => HammaddeKaydet(o, k.SutId, "Süt", null, Birim.Gram, 1, 500, 0));
        Assert.Equal("Süt malzemesinin birimi değiştirilemez. Başka birimle tutmak için yeni hammadde açın.", hata.Message);
    }
}
