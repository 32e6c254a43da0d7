/*
 * Checks the period report and the day-end archive against sales made at controlled times. A
 * hand-set clock is registered as IZamanSaglayici, so moving Simdi between sales decides which day
 * and hour each sale falls in.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Tests.Servisler;

public sealed class RaporTestleri
{
    /// <summary>
    /// Replaces the system clock; the tests change Simdi between calls.
    /// </summary>
    private sealed class ElleSaat : IZamanSaglayici
    {
        public DateTimeOffset Simdi { get; set; }
    }

    [Fact]
    public async Task Donem_ozeti_ciro_adisyon_maliyet_kar_odeme_dagilimi_yogun_saat_ve_en_cok_satanlari_gosterir()
    {
        var bugun = DateOnly.FromDateTime(DateTime.Now);
        // Yesterday at 23:30 puts the first cheesecake outside today's report, so none of the
        // totals below include it.
        var saat = new ElleSaat { Simdi = new DateTimeOffset(bugun.ToDateTime(new TimeOnly(23, 30))).AddDays(-1) };
        using var o = await Ortam.SubeliKurAsync(s => s.AddSingleton<IZamanSaglayici>(saat));
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        await Veri.SatAsync(o, k.CheesecakeId);
        saat.Simdi = new DateTimeOffset(bugun.ToDateTime(new TimeOnly(9, 15)));
        await Veri.SatAsync(o, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId));
        // 9:15 plus five hours is 14:15, so both the two-cheesecake card sale and the large iced
        // latte fall in hour 14.
        saat.Simdi = saat.Simdi.AddHours(5);
        await Veri.SatAsync(o, k.CheesecakeId, adet: 2, tip: OdemeTipi.KrediKarti);
        var secim = await o.Calistir((KatalogServisi s) => s.SecimOlusturAsync(k.BuyukId, k.BuzluId, new Dictionary<Guid, Guid>(), [k.KaramelId]));
        await Veri.SatAsync(o, k.LatteId, secim, tip: OdemeTipi.YemekKarti, altTip: "Multinet");

        var r = await o.Calistir((RaporServisi s) => s.OzetAsync(o.SubeId, bugun, bugun));
        // Today's sales are 80 cash, 240 card and 105 meal card: 425 over 3 bills, an average of
        // 141.67. With cost at 658, the profit is −233.
        Assert.Equal((425m, 3, 141.67m, 658m, -233m, 1), (r.NetCiro.Tutar, r.AdisyonSayisi, r.OrtalamaAdisyon.Tutar, r.Maliyet.Tutar, r.Kar.Tutar, r.KritikStokSayisi));
        Assert.Equal([("Kredi kartı", 240m), ("Yemek kartı · Multinet", 105m), ("Nakit", 80m)], r.Odemeler.Select(x => (x.Ad, x.Tutar.Tutar)));
        Assert.Equal(24, r.SaatNoktalari.Count);
        var yogun = r.SaatNoktalari.MaxBy(n => n.Ciro)!;
        // Hour 14 holds 2 cheesecakes and 1 latte, 240 + 105 = 345, which makes it the busiest
        // hour by revenue.
        Assert.Equal((14, 3, 345m, 439m), (yogun.Saat, yogun.Adet, yogun.Ciro.Tutar, yogun.Maliyet.Tutar));
        // All 658 of cost sits in the latte category (185 − 658 = −473), while Tatlılar's profit
        // equals its revenue.
        Assert.Equal([("Tatlılar", 2, 240m, 240m), ("Sıcak içecekler", 2, 185m, -473m)], r.Kategoriler.Select(x => (x.Ad, x.Adet, x.Tutar.Tutar, x.Kar.Tutar)));
        Assert.Equal(["Cheesecake", "Latte"], r.Urunler.Select(x => x.Ad));
    }

    [Fact]
    public async Task Rapor_personel_cirosunu_ve_donemde_kapanan_gunleri_gosterir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        var canId = await o.Calistir((KullaniciServisi s) => s.EkleAsync(o.SubeId, "Can", "can", RolTuru.Kasiyer, "2580"));
        await Veri.VardiyaAcAsync(o);
        await Veri.SatAsync(o, k.CheesecakeId);
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, canId, null, k.CheesecakeId, UrunSecimi.Yok, 2, null));
        await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.Nakit, null, sepet.Kalan));
        var kapanan = await o.Calistir((VardiyaServisi s) => s.GunSonuKapatAsync(o.SubeId, new Dictionary<string, Para> { ["Nakit"] = Para.TL(350) }, Para.Sifir));

        var bugun = DateOnly.FromDateTime(DateTime.Now);
        var r = await o.Calistir((RaporServisi s) => s.OzetAsync(o.SubeId, bugun, bugun));
        // Staff revenue follows the user on the order: Can's 2 cheesecakes (240) rank above Ayşe's
        // one (120).
        Assert.Equal([("Can", 2, 240m), ("Ayşe", 1, 120m)], r.Personel.Select(p => (p.Ad, p.Adet, p.Tutar.Tutar)));
        var gun = Assert.Single(await o.Calistir((GunSonuArsivServisi s) => s.ListeAsync(o.SubeId, bugun, bugun)));
        // The closed day shows both bills, 360 in total; the −10 difference matches 350 counted
        // against 360 sold.
        Assert.Equal((kapanan.VardiyaId, "Ayşe", 2, 360m, -10m), (gun.VardiyaId, gun.KasiyerAdi, gun.SatisAdedi, gun.ToplamSatis.Tutar, gun.ToplamFark.Tutar));
        // A range that starts after today finds no closed day.
        Assert.Empty(await o.Calistir((GunSonuArsivServisi s) => s.ListeAsync(o.SubeId, bugun.AddDays(1), bugun.AddDays(7))));
    }
}
