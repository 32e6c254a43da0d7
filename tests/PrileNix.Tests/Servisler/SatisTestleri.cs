/*
 * Exercises the sales service end to end against a branch built by Ortam.SubeliKurAsync and the
 * catalogue seeded by Veri.KatalogKurAsync. Each test that sells opens a shift first, builds an
 * order through the cart helpers below, and reads the returned SepetGorunumu to check line names,
 * quantities and totals. Later steps read repositories directly to confirm side effects: table
 * status, stock levels, notifications and discount limits. Amounts in the assertions follow from
 * the seeded prices, such as 80 for a medium hot latte and 120 for a cheesecake.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Bildirimler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Salonlar;
using PrileNix.Domain.Satis;

namespace PrileNix.Tests.Servisler;

public sealed class SatisTestleri
{
    /// <summary>
    /// A null siparisId starts a new order. The returned view carries the SiparisId that later
    /// calls must pass to keep adding to the same order. masaId, when given, ties the order to a
    /// table.
    /// </summary>
    private static Task<SepetGorunumu> Ekle(Ortam o, Guid? siparisId, Guid urunId, UrunSecimi secim, Guid? masaId = null, int adet = 1)
        => o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, siparisId, urunId, secim, adet, masaId));

    /// <summary>
    /// Always pays in cash with no card name. The returned view shows what remains to be paid.
    /// </summary>
    private static Task<SepetGorunumu> Ode(Ortam o, Guid siparisId, decimal tutar)
        => o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(siparisId, OdemeTipi.Nakit, null, Para.TL(tutar)));

    /// <summary>
    /// Saves a hall and one table in a single Kaydet scope and returns the table id. The table is
    /// created with salon.Id, so it belongs to that hall.
    /// </summary>
    private static async Task<Guid> MasaKurAsync(Ortam o)
    {
        var salon = Salon.Olustur(o.SubeId, "Bahçe");
        var masa = Masa.Olustur(salon.Id, "Masa 1");
        await o.Kaydet(async s => { var d = s.GetRequiredService<ISalonDeposu>(); await d.EkleAsync(salon); await d.MasaEkleAsync(masa); });
        return masa.Id;
    }

    private static Task<Masa?> MasaOku(Ortam o, Guid id) => o.Oku(s => s.GetRequiredService<IMasaDeposu>().GetirAsync(id));

    [Fact]
    public async Task Satis_ekrani_kategorileri_satistaki_urunleri_ekstralari_ve_odeme_seceneklerini_yukler()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);

        var kategoriler = await o.Calistir((KatalogServisi s) => s.KategorilerAsync(o.SubeId));
        var urunler = await o.Calistir((KatalogServisi s) => s.SatistakiUrunlerAsync(o.SubeId));
        var ekstralar = await o.Calistir((KatalogServisi s) => s.EkstralarAsync());
        var secenekler = await o.Calistir((SatisServisi s) => s.SatisSecenekleriAsync(o.SubeId));

        Assert.Equal(["Sıcak içecekler", "Tatlılar"], kategoriler.Select(x => x.Ad));
        Assert.Equal(["Cheesecake", "Latte"], urunler.Select(u => u.Ad));
        Assert.False(urunler[0].KartAcilir);
        var latte = urunler[1];
        Assert.True(latte.KartAcilir);
        Assert.Equal([k.KaramelId], latte.Ekstralar!);
        // Sizes depend on the option: the hot option offers two sizes and the iced option offers
        // three.
        Assert.Equal(["Orta", "Büyük"], latte.SecenektekiBoylar(k.SicakId).Select(b => b.Ad));
        Assert.Equal(3, latte.SecenektekiBoylar(k.BuzluId).Count);
        // Gecerli keeps only the recipe lines that apply to the medium hot combination. In that
        // combination milk is 200 ml and can be swapped for oat milk.
        var recete = latte.ReceteKalemleri.Where(r => r.Gecerli(k.OrtaId, k.SicakId)).ToList();
        Assert.Equal(["Bardak", "Kahve", "Süt"], recete.Select(r => r.Ad).Order());
        var sut = recete.Single(r => r.Ad == "Süt");
        Assert.Equal(("200 ml", "Yulaf sütü"), (sut.MiktarMetni, Assert.Single(sut.Alternatifler).Ad));
        var karamel = Assert.Single(ekstralar);
        Assert.Equal(("Karamel", "Şurup", "20 ml", Para.TL(10)), (karamel.Ad, karamel.GrupAdi, karamel.MiktarMetni, karamel.Fiyat));
        Assert.True(secenekler.KartVar);
        Assert.Contains("Multinet", secenekler.YemekKartlari);
    }

    [Fact]
    public async Task Boy_secenek_ve_ekstrayla_urun_sepete_eklenir_toplamlar_izler()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        // SecimOlusturAsync turns the chosen size, the option, a per-line substitution (the large
        // milk line replaced by oat milk) and the extras into one UrunSecimi.
        var secim = await o.Calistir((KatalogServisi s) => s.SecimOlusturAsync(
            k.BuyukId, k.BuzluId, new Dictionary<Guid, Guid> { [k.SutBuyukKalemId] = k.YulafId }, [k.KaramelId]));

        var sepet = await Ekle(o, null, k.LatteId, secim);
        // Adding the identical selection a second time is expected to raise the existing line's
        // quantity to 2 instead of adding a new line. The cart therefore ends with two lines.
        sepet = await Ekle(o, sepet.SiparisId, k.LatteId, secim);
        sepet = await Ekle(o, sepet.SiparisId, k.CheesecakeId, UrunSecimi.Yok);

        sepet = await o.Calistir((SatisServisi s) => s.SepetAsync(sepet.SiparisId));
        Assert.Equal([("Latte (Buzlu, Büyük) · Süt yerine Yulaf sütü + Karamel", 2, 210m), ("Cheesecake", 1, 120m)],
            sepet.Kalemler.Select(x => (x.Ad, x.Adet, x.Tutar.Tutar)));
        // 330 is 210 for the two iced large lattes (105 each) plus 120 for the cheesecake. With no
        // discount and no payment, the grand total and the remaining amount both equal the
        // subtotal.
        Assert.Equal((330m, 0m, 330m, 330m), (sepet.AraToplam.Tutar, sepet.Indirim.Tutar, sepet.GenelToplam.Tutar, sepet.Kalan.Tutar));
        Assert.False(sepet.OdemeVar);
    }

    [Fact]
    public async Task Kalem_silinir_ikram_edilir_indirim_uygulanip_kaldirilir_siparis_iptal_edilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        var masaId = await MasaKurAsync(o);
        var orta = new UrunSecimi(k.OrtaId, k.SicakId);

        var sepet = await Ekle(o, null, k.LatteId, orta, masaId);
        sepet = await Ekle(o, sepet.SiparisId, k.CheesecakeId, UrunSecimi.Yok);
        var id = sepet.SiparisId;
        // Lines are found by their rendered name. Deleting the latte leaves only the cheesecake,
        // so the total drops to 120.
        sepet = await o.Calistir((SatisServisi s) => s.KalemSilSepetAsync(id, sepet.Kalemler.Single(x => x.Ad == "Latte (Sıcak, Orta)").Id));
        Assert.Equal((120m, "Cheesecake"), (sepet.GenelToplam.Tutar, Assert.Single(sepet.Kalemler).Ad));

        sepet = await Ekle(o, id, k.LatteId, orta);
        // A complimentary line stays in the cart, but its amount becomes zero.
        sepet = await o.Calistir((SatisServisi s) => s.KalemIkramSepetAsync(id, sepet.Kalemler.Single(x => x.Ad == "Cheesecake").Id, "İkram"));
        Assert.True(sepet.Kalemler.Single(x => x.Ad == "Cheesecake") is { Ikram: true, Tutar.SifirMi: true });
        // The subtotal still counts the complimentary cheesecake at list price (80 + 120 = 200),
        // while the grand total charges only the latte, 80. Indirim stays 0, so the complimentary
        // amount is not reported as a discount.
        Assert.Equal((200m, 0m, 80m), (sepet.AraToplam.Tutar, sepet.Indirim.Tutar, sepet.GenelToplam.Tutar));

        // A 10 percent cart discount applied by the owner takes 8 off 80 and leaves 72. Removing
        // discounts restores 80.
        sepet = await o.Calistir((SatisServisi s) => s.SepetIndirimiSepetAsync(id, 10, "Kasiyer indirimi", o.PatronId));
        Assert.Equal((8m, 72m), (sepet.Indirim.Tutar, sepet.Kalan.Tutar));
        sepet = await o.Calistir((SatisServisi s) => s.IndirimleriKaldirAsync(id));
        Assert.Equal((0m, 80m), (sepet.Indirim.Tutar, sepet.Kalan.Tutar));

        // An open order on a table keeps the table occupied. Cancelling the order marks it
        // IptalEdildi and frees the table.
        Assert.Equal(MasaDurumu.Dolu, (await MasaOku(o, masaId))!.Durum);
        await o.Yurut((SatisServisi s) => s.SiparisIptalAsync(id, "Sepet temizlendi"));
        Assert.Equal(SiparisDurumu.IptalEdildi, (await o.Calistir((SatisServisi s) => s.SepetAsync(id))).Durum);
        Assert.Equal(MasaDurumu.Bos, (await MasaOku(o, masaId))!.Durum);
    }

    [Fact]
    public async Task Iki_parca_nakit_odemede_kalan_gorunur_sonra_siparis_kapanir_stok_duser_kritik_stok_bildirilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        var masaId = await MasaKurAsync(o);
        var sepet = await Ekle(o, null, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId), masaId);
        sepet = await Ekle(o, sepet.SiparisId, k.CheesecakeId, UrunSecimi.Yok);

        // The medium latte and the cheesecake total 200. A first cash payment of 150 leaves 50 and
        // keeps the order open; the second payment of 50 settles it and switches it to Odendi.
        sepet = await Ode(o, sepet.SiparisId, 150);
        Assert.Equal((SiparisDurumu.Acik, 50m, true), (sepet.Durum, sepet.Kalan.Tutar, sepet.OdemeVar));
        sepet = await Ode(o, sepet.SiparisId, 50);
        Assert.Equal((SiparisDurumu.Odendi, 0m), (sepet.Durum, sepet.Kalan.Tutar));

        // Both repositories are read in one scope after payment to see what closing the order did
        // to stock and notifications.
        var (stoklar, bildirimler) = await o.Oku(async s => (
            await s.GetRequiredService<IStokDeposu>().TumuAsync(o.SubeId),
            await s.GetRequiredService<IBildirimDeposu>().SonlarAsync(o.SubeId, 10)));
        Assert.Equal([("Bardak", 10m), ("Buz", 5000m), ("Kahve", 982m), ("Karamel şurubu", 500m), ("Süt", 4800m), ("Yulaf sütü", 1000m)],
            stoklar.Select(x => (x.Ad, x.Miktar)));
        // After one latte only cups fall to the critical level, so a single critical-stock
        // notification is expected. The paid order also frees its table.
        var bildirim = Assert.Single(bildirimler);
        Assert.Equal((BildirimTuru.KritikStok, "Kritik stok: Bardak"), (bildirim.Tur, bildirim.Baslik));
        Assert.Equal(MasaDurumu.Bos, (await MasaOku(o, masaId))!.Durum);
    }

    [Fact]
    public async Task Kasiyer_indirim_limitini_asamaz_patron_asabilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        // Adds a cashier user, then stores a permission table for this branch with a cashier
        // discount limit of 10 percent.
        var kasiyerId = await o.KullaniciEkleAsync("Can", RolTuru.Kasiyer, "2580");
        await o.Kaydet(async s =>
        {
            var tablo = YetkiTablosu.Varsayilan();
            tablo.KasiyerIndirimLimitiniAyarla(10);
            await s.GetRequiredService<IYetkiTablosuDeposu>().KaydetAsync(o.SubeId, tablo);
        });
        var id = (await Ekle(o, null, k.CheesecakeId, UrunSecimi.Yok)).SiparisId;

        // A 15 percent discount by the cashier exceeds the limit and throws a DomainException
        // whose message quotes the limit. The owner is not bound by it: 50 percent on the 120
        // cheesecake leaves 60.
        var hata = await Assert.ThrowsAsync<DomainException>(() =>
            o.Calistir((SatisServisi s) => s.SepetIndirimiSepetAsync(id, 15, "Kasiyer indirimi", kasiyerId)));
        Assert.Contains("%10", hata.Message);
        var sepet = await o.Calistir((SatisServisi s) => s.SepetIndirimiSepetAsync(id, 50, "Kasiyer indirimi", o.PatronId));
        Assert.Equal(60m, sepet.GenelToplam.Tutar);
    }

    [Fact]
    public async Task Tukenen_stok_kritik_ve_tukendi_bildirimi_birakir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);

        // Sells eleven medium lattes at once. Cups stand at 10 after one latte in the payment
        // test, so they run out here. Both a critical and an out-of-stock notification are
        // expected, compared in sorted order.
        await Veri.SatAsync(o, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId), adet: 11);

        var bildirimler = await o.Oku(s => s.GetRequiredService<IBildirimDeposu>().SonlarAsync(o.SubeId, 10));
        Assert.Equal([BildirimTuru.KritikStok, BildirimTuru.StokTukendi], bildirimler.Select(b => b.Tur).Order());
    }
}
