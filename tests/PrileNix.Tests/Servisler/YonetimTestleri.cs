/*
 * Tests branch administration through a fresh branch built by `Ortam.SubeliKurAsync` in each test:
 * couriers, payment options on the sales screen, users and screen permissions. Each test changes
 * data through a service with `Yurut`, or with `Calistir` when it needs a result such as a new id,
 * and then reads lists back or logs in to check the effect. Two helpers add a user and log in, so
 * the tests can check that saved permissions and PIN flags reach the login result.
 */
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;

namespace PrileNix.Tests.Servisler;

public sealed class YonetimTestleri
{
    private static Task<Guid> KullaniciEkle(Ortam o, string ad, RolTuru rol, string pin = "2580") =>
        o.Calistir((KullaniciServisi s) => s.EkleAsync(o.SubeId, ad, ad.ToLowerInvariant(), rol, pin));

    /// <summary>
    /// The returned result carries `PinDegismeli` and the permission summary `Ozet` that the tests
    /// check.
    /// </summary>
    private static Task<KimlikServisi.GirisSonucu> Giris(Ortam o, string ad, string pin) =>
        o.Calistir((KimlikServisi s) => s.GirisYapAsync(o.SubeId, ad, pin));

    [Fact]
    public async Task Kurye_eklenir_duzenlenir_ve_pasife_alinir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var mert = await o.Calistir((KuryeServisi s) => s.KaydetAsync(o.SubeId, null, "Mert", ""));
        var ali = await o.Calistir((KuryeServisi s) => s.KaydetAsync(o.SubeId, null, "Ali", "555"));
        await o.Calistir((KuryeServisi s) => s.KaydetAsync(o.SubeId, mert, "Mert Can", " 5551112233 "));
        await o.Yurut<KuryeServisi>(s => s.AktifYapAsync(mert, false));

        // A courier made passive stays in the list with its `Aktif` flag set to false rather than
        // being removed.
        Assert.Equal([new KuryeSatiri(ali, "Ali", "555", true), new KuryeSatiri(mert, "Mert Can", "5551112233", false)],
            await o.Calistir((KuryeServisi s) => s.ListeAsync(o.SubeId)));
    }

    [Fact]
    public async Task Odeme_tipleri_kaydedilince_satis_ekraninin_secenekleri_degisir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var ilk = await o.Calistir((SatisServisi s) => s.SatisSecenekleriAsync(o.SubeId));
        // A new branch starts with card payment enabled and every meal card offered.
        Assert.True(ilk.KartVar);
        Assert.Equal(SatisSecenekleri.TumYemekKartlari, ilk.YemekKartlari);

        // Saving replaces the whole option set, so the later read shows card turned off and only
        // the one meal card.
        await o.Yurut<SatisServisi>(s => s.SatisSecenekleriKaydetAsync(o.SubeId, new SatisSecenekleri(false, ["Pluxee"])));
        var son = await o.Calistir((SatisServisi s) => s.SatisSecenekleriAsync(o.SubeId));
        Assert.False(son.KartVar);
        Assert.Equal(["Pluxee"], son.YemekKartlari);
    }

    [Fact]
    public async Task Kullanici_eklenir_rolu_degisir_gecici_PIN_alir_ve_pasife_alinir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var can = await KullaniciEkle(o, "Can", RolTuru.Kasiyer);
        await o.Yurut<KullaniciServisi>(s => s.RolDegistirAsync(can, RolTuru.Garson));
        await o.Yurut<KullaniciServisi>(s => s.GeciciPinVerAsync(can, "1111", o.PatronId));

        var liste = await o.Calistir((KullaniciServisi s) => s.ListeAsync(o.SubeId));
        // The seeded patron "Ayşe" comes first. Can shows the changed role and the PIN-change
        // flag.
        Assert.Equal([("Ayşe", "Patron", true, false), ("Can", "Garson", true, true)], liste.Select(k => (k.Ad, k.RolAdi, k.Aktif, k.PinDegismeli)));
        Assert.True((await Giris(o, "can", "1111")).PinDegismeli);

        await o.Yurut<KullaniciServisi>(s => s.AktifYapAsync(can, false));
        // Once the user is passive, logging in with a valid PIN fails with a domain error.
        Assert.Equal("Kullanıcı pasif.", (await Assert.ThrowsAsync<DomainException>(() => Giris(o, "can", "1111"))).Message);
    }

    [Fact]
    public async Task Rol_ve_kullanici_ekran_yetkileri_kaydedilir_ve_giriste_gecer()
    {
        using var o = await Ortam.SubeliKurAsync();
        await KullaniciEkle(o, "Can", RolTuru.Kasiyer);
        var ece = await KullaniciEkle(o, "Ece", RolTuru.Kasiyer, "4826");
        await o.Yurut<YetkiAyarServisi>(s => s.RolYetkileriKaydetAsync(o.SubeId, RolTuru.Kasiyer, [EkranYetkisi.RaporGor]));
        await o.Yurut<YetkiAyarServisi>(s => s.KullaniciYetkileriKaydetAsync(ece, [EkranYetkisi.StokSayim]));

        var sahipler = await o.Calistir((YetkiAyarServisi s) => s.EkranYetkileriAsync(o.SubeId));
        Assert.Equal(["Müdür", "Kasiyer", "Garson", "Can", "Ece"], sahipler.Select(s => s.Ad));
        Assert.Equal(EkranYetkileri.Sablon(RolTuru.Yonetici), sahipler[0].Yetkiler);
        // `Skip(3)` selects Can and Ece. Can is not personal and shows the Kasiyer role's
        // `RaporGor`. Ece is personal and has only `StokSayim`.
        Assert.Equal([(false, [EkranYetkisi.RaporGor]), (true, [EkranYetkisi.StokSayim])],
            sahipler.Skip(3).Select(s => (s.Kisisel, s.Yetkiler.ToArray())));

        var canOzet = (await Giris(o, "can", "2580")).Ozet;
        Assert.Equal((true, false), (canOzet.YetkiliMi(EkranYetkisi.RaporGor), canOzet.YetkiliMi(EkranYetkisi.KasaIslemleri)));
        var eceOzet = (await Giris(o, "ece", "4826")).Ozet;
        // Ece's personal permissions replace her role's, so `RaporGor` from the Kasiyer role does
        // not apply to her.
        Assert.Equal((true, false), (eceOzet.YetkiliMi(EkranYetkisi.StokSayim), eceOzet.YetkiliMi(EkranYetkisi.RaporGor)));
    }

    [Fact]
    public async Task Ayni_kullanici_adi_ve_patronu_kisitlamak_reddedilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        // The helper lowercases "AYSE" to "ayse", which clashes with the patron's user name.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => KullaniciEkle(o, "AYSE", RolTuru.Kasiyer));
        Assert.Equal("\"ayse\" kullanıcı adı zaten var.", hata.Message);
        await Assert.ThrowsAsync<DomainException>(() => o.Yurut<KullaniciServisi>(s => s.AktifYapAsync(o.PatronId, false)));
        await Assert.ThrowsAsync<DomainException>(() =>
            o.Yurut<YetkiAyarServisi>(s => s.KullaniciYetkileriKaydetAsync(o.PatronId, [EkranYetkisi.RaporGor])));
        Assert.Equal(["Müdür", "Kasiyer", "Garson"], (await o.Calistir((YetkiAyarServisi s) => s.EkranYetkileriAsync(o.SubeId))).Select(s => s.Ad));
    }
}
