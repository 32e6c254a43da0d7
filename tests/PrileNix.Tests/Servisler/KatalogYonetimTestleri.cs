/*
 * Tests catalogue administration: products with sizes, options, a recipe and extras; product
 * categories; and extras tied to a stock item. Results are checked through the sales-screen
 * catalogue and the repositories. To test edits, a product is read back as an UrunKaydi, changed
 * with `with` and saved again.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Tests.Servisler;

public sealed class KatalogYonetimTestleri
{
    private static Task<Guid> UrunKaydet(Ortam o, UrunKaydi u) => o.Calistir((KatalogYonetimServisi s) => s.UrunKaydetAsync(o.SubeId, u));
    private static Task<IReadOnlyList<UrunKaydi>> Urunler(Ortam o) => o.Calistir((KatalogYonetimServisi s) => s.TumUrunlerAsync(o.SubeId));
    private static Task<Guid> EkstraKaydet(Ortam o, Guid? id, string ad, Guid stokId, decimal miktar, decimal fiyat)
        => o.Calistir((EkstraServisi s) => s.KaydetAsync(o.SubeId, id, ad, "Şurup", stokId, miktar, Para.TL(fiyat)));

    [Fact]
    public async Task Urun_boy_secenek_recete_ve_ekstrayla_eklenir_duzenlenir_satis_ekraninda_gorunur()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        // The saved size names come back as strings, so boylar[0..2] are "Küçük", "Büyük" and
        // "Dev", and recipe lines and sizes refer to them by name.
        var boylar = await o.Calistir((AyarServisi s) => s.BoyAdlariKaydetAsync(o.SubeId, ["Küçük", "Büyük", "Dev"]));
        var kategoriId = await o.Calistir((KatalogYonetimServisi s) => s.KategoriEkleAsync(o.SubeId, "Soğuk içecekler"));
        // Syrup (30) applies to every choice; ice (100) applies only to Büyük with Naneli and has
        // oat milk as an alternative. The sizes are Küçük at 60 and Büyük at 75 with no option
        // limit, the options are Sade and Naneli, and Karamel is the one extra.
        var id = await UrunKaydet(o, new UrunKaydi(null, "Limonata", kategoriId, Para.Sifir, true,
            [new(k.SurupId, 30, null, null, null), new(k.BuzId, 100, boylar[1], "Naneli", [k.YulafId])],
            [new(boylar[0], Para.TL(60), null), new(boylar[1], Para.TL(75), null)], ["Sade", "Naneli"], null, [k.KaramelId]));

        var kayit = (await Urunler(o)).Single(u => u.Id == id);
        // The edit renames the product and adds Dev at 90, limited to the Naneli option.
        await UrunKaydet(o, kayit with { Ad = "Ev limonatası", Boylar = [.. kayit.Boylar, new(boylar[2], Para.TL(90), "Naneli")] });

        var urun = (await o.Calistir((KatalogServisi s) => s.SatistakiUrunlerAsync(o.SubeId))).Single(u => u.Id == id);
        Assert.Equal(("Ev limonatası", kategoriId, k.KaramelId), (urun.Ad, urun.KategoriId, Assert.Single(urun.Ekstralar!)));
        var sade = urun.Secenekler.Single(s => s.Ad == "Sade").Id;
        var naneli = urun.Secenekler.Single(s => s.Ad == "Naneli").Id;
        var buyuk = urun.Boylar.Single(b => b.Ad == "Büyük").Id;
        // Dev is limited to Naneli, so Sade offers only Küçük and Büyük.
        Assert.Equal([("Küçük", 60m), ("Büyük", 75m)], urun.SecenektekiBoylar(sade).Select(b => (b.Ad, b.Fiyat.Tutar)));
        Assert.Equal(["Küçük", "Büyük", "Dev"], urun.SecenektekiBoylar(naneli).Select(b => b.Ad));
        // Büyük with Naneli gets both the ice line (with its oat-milk alternative) and the syrup
        // line; Order() sorts the tuples for a stable comparison.
        Assert.Equal([("Buz", "100 g", "Yulaf sütü"), ("Karamel şurubu", "30 ml", "")], urun.ReceteKalemleri.Where(r => r.Gecerli(buyuk, naneli))
            .Select(r => (r.Ad, r.MiktarMetni, string.Join(",", r.Alternatifler.Select(a => a.Ad)))).Order());
        // Büyük with Sade gets only the syrup line.
        Assert.Single(urun.ReceteKalemleri, r => r.Gecerli(buyuk, sade));
    }

    [Fact]
    public async Task Urun_kategorisi_eklenir_adi_sirasi_degisir_pasifi_satista_gorunmez()
    {
        using var o = await Ortam.SubeliKurAsync();
        await Veri.KatalogKurAsync(o);
        Task<Guid> Kaydet(Guid? id, string ad, int sira, bool aktif) => o.Calistir((UrunKategoriServisi s) => s.KaydetAsync(o.SubeId, id, ad, sira, aktif));

        var id = await Kaydet(null, "Kahveler", 4, true);
        await Kaydet(id, "Filtre kahveler", 0, true);
        // The same id is saved three times: first created with order 4, then renamed and moved to
        // 0, then made inactive.
        await Kaydet(id, "Filtre kahveler", 0, false);

        var liste = await o.Calistir((UrunKategoriServisi s) => s.ListeAsync(o.SubeId));
        // The admin list includes inactive categories and is sorted by Sira, whereas the sales
        // screen shows only the active ones.
        Assert.Equal([("Filtre kahveler", 0, false), ("Sıcak içecekler", 1, true), ("Tatlılar", 2, true), ("Mevsim", 3, false)],
            liste.Select(x => (x.Ad, x.Sira, x.Aktif)));
        Assert.Equal(["Sıcak içecekler", "Tatlılar"], (await o.Calistir((KatalogServisi s) => s.KategorilerAsync(o.SubeId))).Select(x => x.Ad));
    }

    [Fact]
    public async Task Hammaddeye_bagli_ekstra_eklenir_duzenlenir_silinir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        var id = await EkstraKaydet(o, null, "Vanilya", k.SurupId, 15, 8);
        // Editing by id moves Vanilya from syrup (15, price 8) to milk (25, price 9); the list
        // shows the new stock item's name and amount.
        await EkstraKaydet(o, id, "Vanilya", k.SutId, 25, 9);

        var liste = await o.Calistir((EkstraServisi s) => s.ListeAsync(o.SubeId));
        // Karamel comes from the seeded catalogue and sorts ahead of Vanilya.
        Assert.Equal([("Karamel", "Karamel şurubu", "20 ml", 10m), ("Vanilya", "Süt", "25 ml", 9m)],
            liste.Select(e => (e.Ad, e.HammaddeAdi, e.MiktarMetni, e.Fiyat.Tutar)));
        await o.Yurut((EkstraServisi s) => s.SilAsync(id));
        Assert.Equal(["Karamel"], (await o.Calistir((EkstraServisi s) => s.ListeAsync(o.SubeId))).Select(e => e.Ad));
    }

    [Fact]
    public async Task Secenek_malzemesi_yeniden_kayitta_korunur_bilinmeyen_boy_reddedilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        var latte = (await Urunler(o)).Single(u => u.Id == k.LatteId);
        // The Latte is saved back unchanged to check that the save keeps option-bound recipe
        // lines.
        await UrunKaydet(o, latte);

        var urun = await o.Oku(s => s.GetRequiredService<IUrunDeposu>().GetirAsync(k.LatteId));
        var dev = urun!.Boylar.Single(b => b.Ad == "Dev");
        var sarfiyat = urun.SarfiyatHesapla(new UrunSecimi(dev.Id, dev.SecenekId), 1);
        // The Dev size still uses its cup, coffee and ice lines after the re-save; sorting by
        // amount keeps the comparison stable.
        Assert.Equal([(k.BardakId, 1m), (k.KahveId, 18m), (k.BuzId, 100m)], sarfiyat.Select(d => (d.StokKalemiId, d.Miktar)).OrderBy(d => d.Miktar));
        // A recipe line naming the size "Minik", which the product does not have, is refused when
        // the product is saved.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => UrunKaydet(o, latte with { Recete = [new(k.SutId, 1, "Minik", null, null)] }));
        Assert.Equal("Reçetedeki Minik boyu üründe yok.", hata.Message);
    }
}
