/*
 * Covers per-branch POS settings, including VAT rates per category, and sending a sale's payment
 * to the device service. The device side is a Pavo stub server that records each sale it receives.
 * AyarlaAsync rewrites only the Tatlılar row of the settings screen before saving. SiparisAsync
 * builds a cart of cheesecakes and one latte on an open shift, so the sale tests set the VAT first
 * and then send.
 */
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class PosTestleri
{
    private static Task<PosAyarEkrani> EkranAsync(Ortam o) => o.Calistir((PosServisi s) => s.AyarEkraniAsync(o.SubeId));

    // Ayarları ekrandaki satırlarla kaydeder; Tatlılar kategorisinin KDV'si verilir.
    private static async Task AyarlaAsync(Ortam o, PosAyarlari ayar, int tatliKdv)
    {
        // Every other category row is passed back unchanged, so its VAT stays at whatever the
        // screen showed.
        var satirlar = (await EkranAsync(o)).Kategoriler.Select(x => x.Ad == "Tatlılar" ? x with { Kdv = tatliKdv } : x).ToList();
        await o.Yurut((PosServisi s) => s.KaydetAsync(o.SubeId, new PosAyarEkrani(ayar, satirlar)));
    }

    // Katalog ve vardiya kurulur; sipariş verilen sayıda Cheesecake (120 ₺, Tatlılar) ve bir Latte (80 ₺, Sıcak içecekler).
    private static async Task<Guid> SiparisAsync(Ortam o, int cheesecake)
    {
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, cheesecake, null));
        await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, sepet.SiparisId, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId), 1, null));
        return sepet.SiparisId;
    }

    /// <summary>
    /// Returns false when POS is off and nothing is sent, and true once the device accepts the
    /// sale.
    /// </summary>
    private static Task<bool> GonderAsync(Ortam o, Guid id, OdemeTipi tip, decimal tutar)
        => o.Calistir((PosServisi s) => s.SatisGonderAsync(o.SubeId, id, tip, Para.TL(tutar)));

    [Fact]
    public async Task Pos_ayarlari_kategori_kdvleriyle_okunur_kaydedilir_ve_servis_denenir()
    {
        using var o = await Ortam.SubeliKurAsync();
        await Veri.KatalogKurAsync(o);
        await using var pavo = await PavoSunucusu.BaslatAsync();

        var ekran = await EkranAsync(o);
        // The defaults are POS off, a local service address, and VAT 10 on every category.
        Assert.Equal(new PosAyarlari(false, "http://localhost:6005", null, null, null, 120, 10), ekran.Ayar);
        Assert.Equal([("Sıcak içecekler", 10), ("Tatlılar", 10), ("Mevsim", 10)], ekran.Kategoriler.Select(x => (x.Ad, x.Kdv)));

        var ayar = new PosAyarlari(true, pavo.Adres + "/", 1, 2, null, 60, 20);
        await AyarlaAsync(o, ayar, 1);
        ekran = await EkranAsync(o);
        // The trailing slash added to the address is removed on save.
        Assert.Equal(ayar with { ServisUrl = pavo.Adres }, ekran.Ayar);
        Assert.Equal([10, 1, 10], ekran.Kategoriler.Select(x => x.Kdv));

        Assert.True((await o.Calistir((PosServisi s) => s.ServisKontrolAsync(pavo.Adres))).Basarili);
        string kapali;
        // The temporary stub is disposed as the block ends, so nothing listens at its address and
        // the check reports the service as unreachable.
        await using (var gecici = await PavoSunucusu.BaslatAsync()) kapali = gecici.Adres;
        Assert.Equal(new PosSonucu(false, "Servise ulaşılamadı. PosWindowsService çalışıyor mu?"),
            await o.Calistir((PosServisi s) => s.ServisKontrolAsync(kapali)));
    }

    [Fact]
    public async Task Kart_odemesi_satirlar_ve_kdvleriyle_posa_gider_reddedilen_odenmez_pos_kapaliyken_gonderilmez()
    {
        using var o = await Ortam.SubeliKurAsync();
        await using var pavo = await PavoSunucusu.BaslatAsync();
        var id = await SiparisAsync(o, 2);
        var ayar = new PosAyarlari(false, pavo.Adres, 1, 2, 3, 30, 10);

        await AyarlaAsync(o, ayar, 1);
        // With Aktif false, the sale is not sent and the stub receives nothing.
        Assert.False(await GonderAsync(o, id, OdemeTipi.KrediKarti, 320));
        Assert.Empty(pavo.Satislar);

        await AyarlaAsync(o, ayar with { Aktif = true }, 18);
        // A VAT rate the device does not define stops the sale with a message naming the product,
        // and the cart stays unpaid.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => GonderAsync(o, id, OdemeTipi.KrediKarti, 320));
        Assert.Equal("%18 KDV oranı cihazda tanımlı değil (Cheesecake).", hata.Message);
        Assert.False((await o.Calistir((SatisServisi s) => s.SepetAsync(id))).OdemeVar);

        await AyarlaAsync(o, ayar with { Aktif = true }, 1);
        Assert.True(await GonderAsync(o, id, OdemeTipi.KrediKarti, 320));
        var satis = pavo.Satislar[^1];
        // The card payment goes out with code 2, matching the 2 in the settings. Two cheesecakes
        // at 120 plus the latte at 80 make the 320 paid.
        Assert.Equal(2, satis.OdemeKodu);
        Assert.Equal([("Cheesecake", 120m, 2m, 1), ("Latte (Sıcak, Orta)", 80m, 1m, 10)],
            satis.Kalemler.Select(x => (x.Ad, x.Fiyat, x.Adet, x.Kdv)));
    }

    [Fact]
    public async Task Parcali_odemede_posa_odemenin_payi_gider_kurusa_bolunmeyen_satir_tek_adet_gider()
    {
        using var o = await Ortam.SubeliKurAsync();
        await using var pavo = await PavoSunucusu.BaslatAsync();
        var id = await SiparisAsync(o, 3);
        await AyarlaAsync(o, new PosAyarlari(true, pavo.Adres, 1, 2, 3, 30, 10), 10);

        // A cash payment of 100 against a 440 order (3×120 + 80) sends only that share:
        // 360×100/440 = 81.82 and 80×100/440 = 18.18, which add up to 100.
        Assert.True(await GonderAsync(o, id, OdemeTipi.Nakit, 100));
        var satis = Assert.Single(pavo.Satislar);
        Assert.Equal(1, satis.OdemeKodu);
        // 81.82 does not split evenly in kuruş across 3 cheesecakes, so the row goes as a single
        // item named "3 x Cheesecake".
        Assert.Equal([("3 x Cheesecake", 81.82m, 1m), ("Latte (Sıcak, Orta)", 18.18m, 1m)],
            satis.Kalemler.Select(x => (x.Ad, x.Fiyat, x.Adet)));
    }

    [Fact]
    public async Task Gecersiz_adres_ya_da_bekleme_suresi_kaydedilmez()
    {
        using var o = await Ortam.SubeliKurAsync();
        var ayar = new PosAyarlari(true, "http://localhost:6005", null, null, null, 120, 10);
        // An address without a scheme and a zero wait time are each rejected on save, with
        // messages starting as listed.
        foreach (var (yanlis, mesaj) in new[]
                 {
                     (ayar with { ServisUrl = "localhost:6005" }, "Servis adresini"),
                     (ayar with { ZamanAsimiSn = 0 }, "Bekleme süresi"),
                 })
        {
            var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() =>
                o.Yurut((PosServisi s) => s.KaydetAsync(o.SubeId, new PosAyarEkrani(yanlis, []))));
            Assert.StartsWith(mesaj, hata.Message);
        }
    }
}
