/*
 * Tests shift opening, end-of-day closing and the day-end archive. KapanmisGunAsync stores already
 * closed shifts so the carry-over suggestion can be checked. The other tests sell through the
 * sales service and compare the preview, the closing result and the archived detail. Each closing
 * carries counted cash minus the transferred amount into the next suggested opening cash. Sales
 * without an open shift are refused, and an unpaid order counts toward the shift that is open when
 * it is paid.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Tests.Servisler;

public sealed class VardiyaTestleri
{
    /// <summary>
    /// Builds a shift that opened eight hours before kapanis with zero opening cash. It closes the
    /// shift with only a counted cash figure and a transferred amount, then saves it directly
    /// through the repository.
    /// </summary>
    private static Task KapanmisGunAsync(Ortam o, DateTimeOffset kapanis, decimal sayilanNakit, decimal aktarilan)
    {
        var v = Vardiya.Ac(o.SubeId, o.PatronId, Para.Sifir, kapanis.AddHours(-8));
        v.Kapat(new Dictionary<string, Para> { [Vardiya.NakitAnahtari] = Para.TL(sayilanNakit) }, kapanis, Para.TL(aktarilan));
        return o.Kaydet(s => s.GetRequiredService<IVardiyaDeposu>().EkleAsync(v));
    }

    [Fact]
    public async Task Vardiya_sayilan_acilis_nakdiyle_acilir_dunku_devir_onerilir_acik_vardiya_tekrar_acilamaz()
    {
        using var o = await Ortam.SubeliKurAsync();
        // With no closed shifts there is nothing to carry over, so the result is null.
        Assert.Null(await o.Calistir((VardiyaServisi s) => s.SonDevirAsync(o.SubeId)));
        await KapanmisGunAsync(o, DateTimeOffset.Now.AddDays(-2), 900, 0);
        await KapanmisGunAsync(o, DateTimeOffset.Now.AddDays(-1), 500, 300);
        // The shifts are saved out of date order. The suggestion comes from the latest closing,
        // one day ago: 500 counted minus 300 transferred gives 200.
        await KapanmisGunAsync(o, DateTimeOffset.Now.AddDays(-3), 700, 0);

        var devir = await o.Calistir((VardiyaServisi s) => s.SonDevirAsync(o.SubeId));
        Assert.Equal(Para.TL(200), devir);
        // The counted opening cash of 210 may differ from the suggested 200 and is stored as
        // given.
        await o.Yurut((VardiyaServisi s) => s.AcAsync(o.SubeId, o.PatronId, Para.TL(210)));

        var acik = await o.Calistir((VardiyaServisi s) => s.AcikVardiyaAsync(o.SubeId));
        Assert.Equal(Para.TL(210), acik!.AcilisNakdi);
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => o.Yurut((VardiyaServisi s) => s.AcAsync(o.SubeId, o.PatronId, Para.Sifir)));
        Assert.Equal("Zaten açık bir vardiya var.", hata.Message);
    }

    [Fact]
    public async Task Gun_sonu_satislari_odeme_tipine_gore_gosterir_sayimla_kapanir_detayi_arsivden_okunur()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        // Opens a shift with 100 opening cash and sells one cheesecake. The cash figure below
        // shows it was paid 120 in cash.
        await Veri.VardiyaAcAsync(o, 100);
        await Veri.SatAsync(o, k.CheesecakeId);
        // A second order of two cheesecakes, 240 in total, is split between 200 by credit card and
        // 40 by the Multinet meal card.
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, 2, null));
        await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.KrediKarti, null, Para.TL(200)));
        await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.YemekKarti, "Multinet", Para.TL(40)));
        await o.Yurut((VardiyaServisi s) => s.NakitHareketiAsync(o.SubeId, NakitHareketTuru.Cikis, Para.TL(30), "Süt alındı", null, o.PatronId));

        // System cash is 100 opening + 120 cash sale - 30 paid out = 190. Meal cards get one row
        // per card name, under a key such as "YemekKarti:Multinet". Two orders give SatisAdedi 2
        // and total sales of 120 + 240 = 360.
        var onizleme = await o.Calistir((VardiyaServisi s) => s.GunSonuOnizlemeAsync(o.SubeId));
        Assert.Equal([("Nakit", "Nakit", 190m), ("KrediKarti", "Kredi kartı", 200m), ("YemekKarti:Multinet", "Yemek kartı · Multinet", 40m)],
            onizleme.Satirlar.Select(x => (x.Anahtar, x.Ad, x.Sistem.Tutar)));
        Assert.Equal((100m, 2, 360m), (onizleme.AcilisNakdi.Tutar, onizleme.SatisAdedi, onizleme.ToplamSatis.Tutar));

        var sayilan = new Dictionary<string, Para> { ["Nakit"] = Para.TL(185), ["KrediKarti"] = Para.TL(200), ["YemekKarti:Multinet"] = Para.TL(40) };
        // Counted cash of 185 against 190 gives a difference of -5. With 85 transferred, 185 - 85
        // = 100 is carried over and becomes the next suggestion.
        var sonuc = await o.Calistir((VardiyaServisi s) => s.GunSonuKapatAsync(o.SubeId, sayilan, Para.TL(85)));
        Assert.Equal([-5m, 0m, 0m], sonuc.Satirlar.Select(x => x.Fark.Tutar));
        Assert.Equal((-5m, 85m, 100m), (sonuc.ToplamFark.Tutar, sonuc.HesabaAktarilan.Tutar, sonuc.Devir.Tutar));

        // The archive detail repeats the closing rows and lists the single cash withdrawal with
        // its reason.
        var detay = await o.Calistir((GunSonuArsivServisi s) => s.DetayAsync(o.SubeId, sonuc.VardiyaId));
        Assert.Equal(sonuc.Satirlar, detay.Sonuc.Satirlar);
        Assert.Equal(("Deneme Kafe", "Ayşe", 2), (detay.SubeAdi, detay.KasiyerAdi, detay.SatisAdedi));
        Assert.Equal("Süt alındı", Assert.Single(detay.NakitHareketleri).Sebep);
        Assert.Equal(Para.TL(100), await o.Calistir((VardiyaServisi s) => s.SonDevirAsync(o.SubeId)));
    }

    [Fact]
    public async Task Vardiyasiz_satis_reddedilir_onceki_gunden_kalan_siparis_yeni_vardiyaya_yazilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => Veri.SatAsync(o, k.CheesecakeId));
        Assert.Equal("Açık vardiya yok. Önce vardiyayı açın.", hata.Message);

        var dunku = await Veri.VardiyaAcAsync(o);
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, 1, null));
        // Closing with no counts ends the shift while the cheesecake order is still unpaid.
        // Without an open shift, both the preview and taking payment fail.
        await o.Calistir((VardiyaServisi s) => s.GunSonuKapatAsync(o.SubeId, new Dictionary<string, Para>(), Para.Sifir));
        await Assert.ThrowsAsync<UygulamaHatasi>(() => o.Calistir((VardiyaServisi s) => s.GunSonuOnizlemeAsync(o.SubeId)));
        await Assert.ThrowsAsync<UygulamaHatasi>(() =>
            o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.Nakit, null, Para.TL(120))));

        var bugunku = await Veri.VardiyaAcAsync(o);
        // The archive serves only closed shifts, so asking for the open one fails.
        await Assert.ThrowsAsync<UygulamaHatasi>(() => o.Calistir((GunSonuArsivServisi s) => s.DetayAsync(o.SubeId, bugunku)));
        // The order from the previous shift is paid now and counts toward today's shift. The old
        // shift is left with no sales.
        await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.Nakit, null, Para.TL(120)));
        var onizleme = await o.Calistir((VardiyaServisi s) => s.GunSonuOnizlemeAsync(o.SubeId));
        Assert.Equal((1, 120m), (onizleme.SatisAdedi, onizleme.ToplamSatis.Tutar));
        var eski = await o.Calistir((GunSonuArsivServisi s) => s.DetayAsync(o.SubeId, dunku));
        Assert.Equal(0, eski.SatisAdedi);
    }
}
