/*
 * Tests waste entries for products and raw materials on a branch that `Veri.KatalogKurAsync` fills
 * with a catalog. Recorded waste reduces stock and shows up in a list that can be filtered by date
 * range and by reason. Waste reasons can be added and switched on or off. Fractional product
 * quantities and sizes a product option doesn't offer are rejected.
 */
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Stok;

namespace PrileNix.Tests.Servisler;

public sealed class ZaiyatTestleri
{
    /// <summary>
    /// Records the entry as the patron, with "Döküldü" as the default description. Size and option
    /// ids apply only to products, so raw materials pass null.
    /// </summary>
    private static Task Gir(Ortam o, ZaiyatHedefi hedef, Guid id, Guid? boy, Guid? secenek, decimal miktar, string sebep, string aciklama = "Döküldü")
        => o.Yurut((ZaiyatServisi s) => s.GirAsync(o.SubeId, o.PatronId, hedef, id, boy, secenek, miktar, sebep, aciklama));
    /// <summary>
    /// Appends " (pasif)" to inactive reasons, so a single list can show which reasons are
    /// disabled.
    /// </summary>
    private static async Task<IEnumerable<string>> Sebepler(Ortam o, bool sadeceAktif)
        => (await o.Calistir((ZaiyatServisi s) => s.SebepleriGetirAsync(o.SubeId, sadeceAktif))).Select(x => x.Aktif ? x.Ad : x.Ad + " (pasif)");

    [Fact]
    public async Task Urun_ve_hammadde_zaiyati_aciklamasiz_da_stoktan_duser_donem_ve_sebebe_gore_listelenir_sebepler_yonetilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        var urunler = await o.Calistir((ZaiyatServisi s) => s.UrunleriGetirAsync(o.SubeId));
        var latte = urunler.Single(u => u.Ad == "Latte");
        Assert.Equal(["Orta", "Büyük", "Dev (Buzlu)"], latte.Boylar.Select(b => b.Ad));
        var sut = (await o.Calistir((ZaiyatServisi s) => s.HammaddeleriGetirAsync(o.SubeId))).Single(h => h.Ad == "Süt");

        await Gir(o, latte.Hedef, latte.Id, k.OrtaId, k.SicakId, 2, "Dökülme / kırılma", "");
        await Gir(o, sut.Hedef, sut.Id, null, null, 250, "Bozulma", " ");
        var stok = await o.Calistir((StokYonetimServisi s) => s.ListeAsync(o.SubeId));
        Assert.Equal(["Bardak 9 adet", "Kahve 964 g", "Süt 4350 ml"],
            stok.Where(x => x.Ad is "Kahve" or "Süt" or "Bardak").Select(x => $"{x.Ad} {x.MiktarMetni}"));

        // Uses the local date, so the entries just made fall within the one-day range.
        var bugun = DateOnly.FromDateTime(DateTime.Now);
        var liste = await o.Calistir((ZaiyatServisi s) => s.ListeAsync(o.SubeId, bugun, bugun));
        Assert.Equal([("Süt", "250 ml", 250m), ("Latte", "2 adet", 438m)], liste.Satirlar.Select(x => (x.Ad, x.MiktarMetni, x.Maliyet.Tutar)));
        // The total is the sum of the row costs: 250 + 438 = 688.
        Assert.Equal(688m, liste.Toplam.Tutar);
        Assert.Equal(["Süt"], (await o.Calistir((ZaiyatServisi s) => s.ListeAsync(o.SubeId, bugun, bugun, sebep: "Bozulma"))).Satirlar.Select(x => x.Ad));
        // A range ending yesterday excludes today's entries and returns no rows.
        Assert.Empty((await o.Calistir((ZaiyatServisi s) => s.ListeAsync(o.SubeId, bugun.AddDays(-7), bugun.AddDays(-1)))).Satirlar);

        await o.Yurut((ZaiyatServisi s) => s.SebepEkleAsync(o.SubeId, "Yanlış sipariş"));
        await o.Yurut((ZaiyatServisi s) => s.SebepDurumuAsync(o.SubeId, "Bozulma", false));
        // The new reason is added at the end of the list, and the disabled "Bozulma" drops out of
        // the active list.
        Assert.Equal(["Dökülme / kırılma", "Tarihi geçmiş", "Hatalı hazırlama", "Personel tüketimi", "Yanlış sipariş"], await Sebepler(o, sadeceAktif: true));
        Assert.Equal("Bozulma (pasif)", (await Sebepler(o, sadeceAktif: false)).First());
        await o.Yurut((ZaiyatServisi s) => s.SebepDurumuAsync(o.SubeId, "Bozulma", true));
        Assert.Contains("Bozulma", await Sebepler(o, sadeceAktif: true));
    }

    [Fact]
    public async Task Zaiyat_kesirli_urun_adediyle_ve_uyumsuz_boyla_girilmez()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        var hatalar = new[]
        {
            await Assert.ThrowsAsync<UygulamaHatasi>(() => Gir(o, ZaiyatHedefi.Urun, k.CheesecakeId, null, null, 1.5m, "Tarihi geçmiş")),
            await Assert.ThrowsAsync<UygulamaHatasi>(() => Gir(o, ZaiyatHedefi.Urun, k.LatteId, k.DevId, k.SicakId, 1, "Tarihi geçmiş")),
        };
        // Cheesecake cannot be wasted in an amount of 1.5 because products are counted in whole
        // units. The Dev size is not available with the Sicak option of Latte.
        Assert.Equal(["Ürün zaiyatı tam adet olarak girilir.",
            "Dev boyu bu seçenekte yok."], hatalar.Select(h => h.Message));
    }
}
