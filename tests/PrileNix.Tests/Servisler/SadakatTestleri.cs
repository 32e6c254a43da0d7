/*
 * Covers the loyalty module end to end. That means registering and searching customers, stamp
 * rules per category, stamps and rewards from paid carts, and the loyalty report. It also covers
 * syncing customers to a cloud customer page served by a local stub that checks a shared key.
 * Sepet builds carts with the customer attached, and Ode pays them in full in cash, which is the
 * point where stamps are written. Kurallar saves the rules before the sales, because a paid cart
 * follows the rules in force at that moment.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Sadakat;
using PrileNix.Domain.Satis;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class SadakatTestleri
{
    /// <summary>
    /// Registers a customer through the service; passing kvkk false sends the registration without
    /// consent.
    /// </summary>
    private static Task<MusteriKarti> Kayit(Ortam o, string ad, string tel, bool kvkk = true)
        => o.Calistir<SadakatServisi, MusteriKarti>(s => s.KayitAsync(o.SubeId, ad, tel, kvkk));

    /// <summary>
    /// Only the active flag, the target and the category rows vary; the other two screen values
    /// stay fixed.
    /// </summary>
    private static Task Kurallar(Ortam o, bool aktif, int hedef, params SadakatKategoriSatiri[] kategoriler)
        => o.Yurut<SadakatServisi>(s => s.AyarlariKaydetAsync(o.SubeId, new SadakatAyarEkrani(aktif, hedef, 12, false, [.. kategoriler])));

    /// <summary>
    /// Builds a rule row for one category: stamps per unit sold, and whether items from it can be
    /// taken as a reward.
    /// </summary>
    private static SadakatKategoriSatiri Kategori(Guid id, int damga, bool odul = true) => new(id, "", damga, odul);

    /// <summary>Cheesecake (tatlı, 120) ve orta sıcak latte (80) ile müşterili açık sepet.</summary>
    private static async Task<SepetGorunumu> Sepet(Ortam o, KatalogVerisi k, Guid musteriId, int cheesecake, int latte = 0)
    {
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, cheesecake, null));
        if (latte > 0)
            sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, sepet.SiparisId, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId), latte, null));
        // The customer is assigned last, and that call returns the final cart view that Ode pays.
        return await o.Calistir((SatisServisi s) => s.SepeteMusteriAtaAsync(sepet.SiparisId, musteriId));
    }

    private static Task<SepetGorunumu> Ode(Ortam o, SepetGorunumu sepet)
        => o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.Nakit, null, sepet.Kalan));

    [Fact]
    public async Task Musteri_kaydedilir_ayni_telefon_ve_onaysiz_kayit_reddedilir_ad_ya_da_telefonla_aranir()
    {
        using var o = await Ortam.SubeliKurAsync();
        Task<IReadOnlyList<MusteriKarti>> Ara(string ara) => o.Calistir<SadakatServisi, IReadOnlyList<MusteriKarti>>(s => s.ListeAsync(o.SubeId, ara));

        // The name is trimmed and the phone keeps only its digits: "0532 111 22 33" becomes
        // 05321112233.
        var ayse = await Kayit(o, " Ayşe Işık ", "0532 111 22 33");
        await Kayit(o, "Ali Kaya", "5449998877");

        Assert.Equal(new MusteriKarti(ayse.Id, "Ayşe Işık", "05321112233", 0, 10, 0, false), ayse);
        // "+90 532 111 2233" is recognised as the same number, and the error names the customer
        // who already owns it.
        Assert.Equal("Bu telefon Ayşe Işık adına kayıtlı.",
            (await Assert.ThrowsAsync<UygulamaHatasi>(() => Kayit(o, "Başka", "+90 532 111 2233"))).Message);
        Assert.Equal("KVKK onayı olmadan müşteri kaydedilemez.",
            (await Assert.ThrowsAsync<DomainException>(() => Kayit(o, "Onaysız", "05550001122", false))).Message);
        // An empty search lists everyone sorted by name. Letters match case-insensitively with
        // Turkish casing (IŞIK finds Işık), and digit groups with spaces match the phone.
        Assert.Equal(["Ali Kaya", "Ayşe Işık"], (await Ara("")).Select(m => m.AdSoyad));
        Assert.Equal([ayse.Id], (await Ara("IŞIK")).Select(m => m.Id));
        Assert.Equal(["Ali Kaya"], (await Ara("999 88")).Select(m => m.AdSoyad));
        // Personel numarası müşteri listesinde görünmez.
        await o.Calistir<PersonelNumaralariServisi, PersonelNumarasi>(s => s.EkleAsync("Ali", "05449998877"));
        Assert.Equal(["Ayşe Işık"], (await Ara("")).Select(m => m.AdSoyad));
    }

    [Fact]
    public async Task Sadakat_kurallari_okunur_kaydedilir_ve_modul_acilip_kapanir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        Task<SadakatAyarEkrani> Oku() => o.Calistir<SadakatServisi, SadakatAyarEkrani>(s => s.AyarlariGetirAsync(o.SubeId));
        Task<ModulAyarlari> Moduller() => o.Calistir<AyarServisi, ModulAyarlari>(s => s.ModulleriGetirAsync(o.SubeId));
        Task Kaydet(SadakatAyarEkrani e) => o.Yurut<SadakatServisi>(s => s.AyarlariKaydetAsync(o.SubeId, e));

        var ilk = await Oku();
        // The defaults are module off, target 10, and every category at one stamp and rewardable.
        Assert.Equal(new SadakatAyarEkrani(false, 10, 12, false, ilk.Kategoriler), ilk);
        Assert.Equal([("Sıcak içecekler", 1, true), ("Tatlılar", 1, true), ("Mevsim", 1, true)], ilk.Kategoriler.Select(x => (x.Ad, x.Damga, x.OdulVerilir)));

        var ekran = new SadakatAyarEkrani(true, 8, 6, true, [Kategori(k.SicakIceceklerId, 2), Kategori(k.TatlilarId, 0, false)]);
        await Kaydet(ekran);
        var kayitli = await Oku();
        Assert.Equal(ekran with { Kategoriler = kayitli.Kategoriler }, kayitli);
        // A category left out of the saved screen keeps its defaults, so Mevsim stays at one stamp
        // and rewardable.
        Assert.Equal([(2, true), (0, false), (1, true)], kayitli.Kategoriler.Select(x => (x.Damga, x.OdulVerilir)));
        // Saving the rules with Aktif also switches the Sadakat module flag on and off.
        Assert.True((await Moduller()).Sadakat);
        await Kaydet(kayitli with { Aktif = false });
        Assert.False((await Moduller()).Sadakat);
    }

    /// <summary>Katalog, açık vardiya ve kayıtlı müşteri Ayşe.</summary>
    private static async Task<(KatalogVerisi, Guid)> SatisaHazirla(Ortam o)
    {
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        return (k, (await Kayit(o, "Ayşe Işık", "05321112233")).Id);
    }

    private static Task<SadakatRaporu> Rapor(Ortam o) => o.Calistir<SadakatServisi, SadakatRaporu>(s => s.RaporAsync(o.SubeId));

    private static async Task<(int, int, int, bool)> Ozet(Ortam o, Guid id)
    {
        var m = await o.Calistir<SadakatServisi, MusteriKarti>(s => s.KartAsync(o.SubeId, id));
        return (m.Damga, m.Hedef, m.Odul, m.OdulHazir);
    }

    [Fact]
    public async Task Musterili_sepet_odeninca_kartta_damga_gorunur_yeten_damga_odul_verir_rapor_sayar()
    {
        using var o = await Ortam.SubeliKurAsync();
        var (k, ayse) = await SatisaHazirla(o);
        // The target is 3 stamps, and each dessert gives 2.
        await Kurallar(o, true, 3, Kategori(k.TatlilarId, 2));

        await Ode(o, await Sepet(o, k, ayse, 1));
        // One cheesecake gives 2 stamps, still short of 3.
        Assert.Equal((2, 3, 0, false), await Ozet(o, ayse));
        // A sale with no customer leaves the card untouched.
        await Veri.SatAsync(o, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId));
        await Ode(o, await Sepet(o, k, ayse, 1));
        // Two more stamps make 4; 3 of them turn into a reward and 1 carries over.
        Assert.Equal((1, 3, 1, true), await Ozet(o, ayse));

        var r = await Rapor(o);
        // Ayşe spent 240 of the 320 sold (120 + 80 + 120), so customers' share of revenue is 75%.
        Assert.Equal((1, 1, 1, 0, 1, 75m), (r.AktifMusteri, r.ToplamMusteri, r.VerilenOdul, r.KullanilanOdul, r.BekleyenOdul, r.CiroPayiYuzde));
        // Her two paid carts total 240.
        Assert.Equal(new EnCokHarcayan("Ayşe Işık", 2, Para.TL(240)), Assert.Single(r.EnCokHarcayanlar));
    }

    [Fact]
    public async Task Odul_adaylari_kategori_kuralina_uyar_kullanilan_odul_hesaptan_duser_modul_kapaliyken_damga_yazilmaz()
    {
        using var o = await Ortam.SubeliKurAsync();
        var (k, ayse) = await SatisaHazirla(o);
        // The target is 2. Desserts give one stamp and can be rewards; hot drinks give one stamp
        // but cannot be rewards.
        await Kurallar(o, true, 2, Kategori(k.TatlilarId, 1), Kategori(k.SicakIceceklerId, 1, false));
        // Two cheesecakes earn 2 stamps and so one reward.
        await Ode(o, await Sepet(o, k, ayse, 2));
        Task<IReadOnlyList<SepetKalemiGorunumu>> Adaylar(Guid id) => o.Calistir<SadakatServisi, IReadOnlyList<SepetKalemiGorunumu>>(s => s.OdulAdaylariAsync(id));

        var sepet = await Sepet(o, k, ayse, 2, 1);
        // Only the cheesecake row qualifies, because hot drinks are not rewardable, and it is
        // offered as a single row of 2.
        var aday = Assert.Single(await Adaylar(sepet.SiparisId));
        Assert.Equal(("Cheesecake", 2), (aday.Ad, aday.Adet));
        // The reward is applied on the order itself through the repository; after that, no
        // candidate remains for this cart.
        await o.Kaydet(async s => (await s.GetRequiredService<ISiparisDeposu>().GetirAsync(sepet.SiparisId))!.SadakatOdulunuUygula(aday.Id));
        Assert.Empty(await Adaylar(sepet.SiparisId));
        // Ödül satırı damga vermez: ödenen cheesecake ve latte iki damga, yeni bir ödül.
        await Ode(o, await o.Calistir((SatisServisi s) => s.SepetAsync(sepet.SiparisId)));
        Assert.Equal((0, 2, 1, true), await Ozet(o, ayse));
        var r = await Rapor(o);
        // Across both carts two rewards were given, one used and one waiting. The used reward is
        // valued at one cheesecake, 120.
        Assert.Equal((2, 1, 1, Para.TL(120)), (r.VerilenOdul, r.KullanilanOdul, r.BekleyenOdul, r.OdulMaliyeti));

        // With the module off, a paid cart writes no stamps and the card stays as it was.
        await Kurallar(o, false, 2);
        await Ode(o, await Sepet(o, k, ayse, 1));
        Assert.Equal((0, 2, 1, true), await Ozet(o, ayse));
    }

    /// <summary>
    /// The expected text when the stub rejects the API key.
    /// </summary>
    private const string AnahtarHatasi = "API anahtarı hatalı. Cloudflare'deki API_ANAHTARI ile aynı olmalı.";

    private static Task BulutAyari(Ortam o, bool aktif, string adres, string anahtar)
        => o.Yurut<SadakatBulutServisi>(s => s.KaydetAsync(aktif, adres, anahtar));

    private static Task<BulutGonderimSonucu> Gonder(Ortam o)
        => o.Calistir<SadakatBulutServisi, BulutGonderimSonucu>(s => s.BekleyenleriGonderAsync(o.SubeId));

    private static Task<BulutDurumu> Durum(Ortam o) => o.Calistir<SadakatBulutServisi, BulutDurumu>(s => s.DurumAsync());

    [Fact]
    public async Task Bulut_ayari_kaydedilir_baglanti_denenir_tum_musteriler_isaretlenip_gonderilir()
    {
        await using var bulut = await SadakatBulutuSunucusu.BaslatAsync("gizli");
        using var o = await Ortam.SubeliKurAsync();
        await Kayit(o, "Ayşe Işık", "05321112233");
        await Kayit(o, "Ali Kaya", "05449998877");

        // The address and key are saved trimmed, including the trailing slash, as the status check
        // below confirms.
        await BulutAyari(o, true, bulut.Adres + "/ ", " gizli");
        // The connection test takes the address and key as arguments, and a wrong key gets
        // AnahtarHatasi.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => o.Yurut<SadakatBulutServisi>(s => s.BaglantiyiDeneAsync(bulut.Adres, "yanlis")));
        Assert.Equal(AnahtarHatasi, hata.Message);
        await o.Yurut<SadakatBulutServisi>(s => s.BaglantiyiDeneAsync(bulut.Adres, "gizli"));

        // Marking all puts both customers in the pending queue. One send delivers both with no
        // failure, the pending count drops to 0, and a success time is recorded.
        Assert.Equal(2, await o.Calistir<SadakatBulutServisi, int>(s => s.TumunuIsaretleAsync()));
        Assert.Equal(2, (await Durum(o)).Bekleyen);
        Assert.Equal(new BulutGonderimSonucu(2, 0, null), await Gonder(o));
        var durum = await Durum(o);
        Assert.Equal((true, bulut.Adres, "gizli", 0, null), (durum.Aktif, durum.Adres, durum.ApiAnahtari, durum.Bekleyen, durum.SonHata));
        Assert.NotNull(durum.SonBasari);
    }

    [Fact]
    public async Task Musterinin_qr_adresi_sayfasini_acar_sayfada_verilen_onay_alininca_musteri_onaylanir()
    {
        await using var bulut = await SadakatBulutuSunucusu.BaslatAsync("gizli");
        using var o = await Ortam.SubeliKurAsync();
        // The customer is awaiting consent, and the angle brackets in the name show whether the
        // page escapes HTML.
        var musteri = Musteri.OnayBekleyenKaydet("Can <Demir>", "05551234567", DateTimeOffset.Now);
        await o.Kaydet(s => s.GetRequiredService<IMusteriDeposu>().EkleAsync(musteri));
        await BulutAyari(o, true, bulut.Adres, "gizli");
        Task<bool> Onayli() => o.Calistir((SadakatBulutServisi s) => s.OnayliMiAsync(musteri.Id));
        Task<int> OnaylariAl() => o.Calistir((SadakatBulutServisi s) => s.OnaylariAlAsync());

        var adres = await o.Calistir((SadakatBulutServisi s) => s.QrAdresiAsync(musteri.Id, o.SubeId));
        using var http = new HttpClient();
        // Opening the QR address only shows the page; it does not approve the customer.
        var sayfa = await http.GetStringAsync(adres);
        Assert.Contains("Merhaba Can &lt;Demir&gt;", sayfa);
        Assert.Contains("Damga: 0 / 10", sayfa);
        Assert.False(await Onayli());

        (await http.PostAsync(adres, null)).EnsureSuccessStatusCode();
        // The approval posted on the page is pulled in exactly once. The customer becomes approved
        // locally, and a second pull returns 0.
        Assert.Equal(1, await OnaylariAl());
        Assert.True(await Onayli());
        Assert.False((await o.Calistir((SadakatServisi s) => s.KartAsync(o.SubeId, musteri.Id))).OnayBekliyor);
        Assert.Equal(0, await OnaylariAl());
    }

    [Fact]
    public async Task Kapaliyken_bir_sey_yapilmaz_gonderim_hatasi_saklanir_kart_degisince_musteri_yeniden_bekler()
    {
        await using var bulut = await SadakatBulutuSunucusu.BaslatAsync("gizli");
        using var o = await Ortam.SubeliKurAsync();
        await Kayit(o, "Ayşe Işık", "05321112233");
        async Task<string> Hata(Func<SadakatBulutServisi, Task> islem) => (await Assert.ThrowsAsync<UygulamaHatasi>(() => o.Yurut(islem))).Message;

        // Without cloud settings, sending and pulling approvals do nothing and return zeros, while
        // asking for a QR address fails with a message.
        Assert.Equal(new BulutGonderimSonucu(0, 0, null), await Gonder(o));
        Assert.Equal(0, await o.Calistir((SadakatBulutServisi s) => s.OnaylariAlAsync()));
        Assert.StartsWith("Müşteri sayfası kapalı.", await Hata(s => s.QrAdresiAsync(Guid.NewGuid(), o.SubeId)));
        // An address without a scheme is rejected, and so is an active setting with an empty
        // address.
        Assert.StartsWith("Müşteri sayfası adresi geçersiz.", await Hata(s => s.KaydetAsync(false, "bulut.example", "")));
        Assert.StartsWith("Müşteri sayfası adresi geçersiz.", await Hata(s => s.KaydetAsync(true, "", "gizli")));

        await BulutAyari(o, true, bulut.Adres, "yanlis");
        // A wrong key fails the one pending customer, who stays pending, and the error is kept as
        // SonHata.
        Assert.Equal(new BulutGonderimSonucu(0, 1, AnahtarHatasi), await Gonder(o));
        var durum = await Durum(o);
        Assert.Equal((1, AnahtarHatasi), (durum.Bekleyen, durum.SonHata));

        await BulutAyari(o, true, bulut.Adres, "gizli");
        // With the right key the same customer is sent, and the stored error no longer applies.
        Assert.Equal(new BulutGonderimSonucu(1, 0, null), await Gonder(o));
        // Kural kartın hedefini değiştirir; müşteri kendiliğinden yeniden bekler.
        await Kurallar(o, true, 5);
        durum = await Durum(o);
        Assert.Equal((1, null), (durum.Bekleyen, durum.SonHata));
    }
}
