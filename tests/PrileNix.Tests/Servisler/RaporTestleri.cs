using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Satis;

namespace PrileNix.Tests.Servisler;

public sealed class RaporTestleri
{
    private sealed class ElleSaat : IZamanSaglayici
    {
        public DateTimeOffset Simdi { get; set; }
    }

    [Fact]
    public async Task Donem_ozeti_ciro_adisyon_maliyet_kar_odeme_dagilimi_yogun_saat_ve_en_cok_satanlari_gosterir()
    {
        var bugun = DateOnly.FromDateTime(DateTime.Now);
        var saat = new ElleSaat { Simdi = new DateTimeOffset(bugun.ToDateTime(new TimeOnly(23, 30))).AddDays(-1) };
        using var o = await Ortam.SubeliKurAsync(s => s.AddSingleton<IZamanSaglayici>(saat));
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        await Veri.SatAsync(o, k.CheesecakeId);
        saat.Simdi = new DateTimeOffset(bugun.ToDateTime(new TimeOnly(9, 15)));
        await Veri.SatAsync(o, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId));
        saat.Simdi = saat.Simdi.AddHours(5);
        await Veri.SatAsync(o, k.CheesecakeId, adet: 2, tip: OdemeTipi.KrediKarti);
        var secim = await o.Calistir((KatalogServisi s) => s.SecimOlusturAsync(k.BuyukId, k.BuzluId, new Dictionary<Guid, Guid>(), [k.KaramelId]));
        await Veri.SatAsync(o, k.LatteId, secim, tip: OdemeTipi.YemekKarti, altTip: "Multinet");

        var r = await o.Calistir((RaporServisi s) => s.OzetAsync(o.SubeId, bugun, bugun));
        Assert.Equal((425m, 3, 141.67m, 658m, -233m, 1), (r.NetCiro.Tutar, r.AdisyonSayisi, r.OrtalamaAdisyon.Tutar, r.Maliyet.Tutar, r.Kar.Tutar, r.KritikStokSayisi));
        Assert.Equal([("Kredi kartı", 240m), ("Yemek kartı · Multinet", 105m), ("Nakit", 80m)], r.Odemeler.Select(x => (x.Ad, x.Tutar.Tutar)));
        Assert.Equal(24, r.SaatNoktalari.Count);
        var yogun = r.SaatNoktalari.MaxBy(n => n.Ciro)!;
        Assert.Equal((14, 3, 345m, 439m), (yogun.Saat, yogun.Adet, yogun.Ciro.Tutar, yogun.Maliyet.Tutar));
        Assert.Equal([("Tatlılar", 2, 240m, 240m), ("Sıcak içecekler", 2, 185m, -473m)], r.Kategoriler.Select(x => (x.Ad, x.Adet, x.Tutar.Tutar, x.Kar.Tutar)));
        Assert.Equal(["Cheesecake", "Latte"], r.Urunler.Select(x => x.Ad));
    }
}
