/*
 * Runs the cashier-screen services end to end on a temporary database. It covers first-time setup
 * and login, the lock screen, the table plan and moving a tab between tables, loyalty customers
 * with cloud consent and rewards, returns under role permissions, and cash movements as seen in
 * the end-of-day preview. Small helpers wrap the repeated service calls, and each call runs in its
 * own scope. Errors are checked by exception type and by the exact or partial Turkish message, so
 * changing a message's wording breaks these tests.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class KasaEkranlariTestleri
{
    /// <summary>
    /// By default the customer gives KVKK consent and no cloud consent flow is used.
    /// </summary>
    private static Task<MusteriKarti> Kayit(Ortam o, string ad, string tel, bool kvkk = true, bool bulut = false)
        => o.Calistir<SadakatServisi, MusteriKarti>(s => s.KayitAsync(o.SubeId, ad, tel, kvkk, bulut));

    /// <summary>
    /// Returns the message of the expected exception; xUnit's ThrowsAsync needs the exact type, so
    /// a subclass or a different exception fails the test.
    /// </summary>
    private static async Task<string> Hata<THata>(Func<Task> islem) where THata : Exception
        => (await Assert.ThrowsAsync<THata>(islem)).Message;

    [Fact]
    public async Task Kurulum_isletmeyi_ve_patronu_kurar_patron_adi_ve_PIN_iyle_girer()
    {
        using var o = await Ortam.KurAsync();
        Task<Guid> Kur(string isletme, string ad, string pin) => o.Calistir<KurulumServisi, Guid>(s => s.KurAsync(isletme, ad, pin));

        // Each rejected setup uses a blank branch name, an empty name or the sequential PIN
        // "1234", and none of them leaves a set-up branch behind.
        Assert.Equal("Şube adı boş olamaz.", await Hata<DomainException>(() => Kur(" ", "Ayşe", "1357")));
        Assert.Equal("Ad boş olamaz.", await Hata<DomainException>(() => Kur("Köşe Kafe", "", "1357")));
        Assert.Contains("ardışık", await Hata<DomainException>(() => Kur("Köşe Kafe", "Ayşe", "1234")));
        Assert.Null(await o.Calistir<KurulumServisi, Guid?>(s => s.KurulduSubeIdAsync()));

        var subeId = await Kur("Köşe Kafe", "Ayşe", "1357");
        Assert.Equal(subeId, await o.Calistir<KurulumServisi, Guid?>(s => s.KurulduSubeIdAsync()));
        // Login is by the display name "Ayşe" and the PIN chosen at setup, and the resulting user
        // is the boss.
        var giris = await o.Calistir<KimlikServisi, KimlikServisi.GirisSonucu>(s => s.GirisYapAsync(subeId, "Ayşe", "1357"));
        Assert.True(KullaniciOzeti.Olustur(giris.Kullanici).Patron);
    }

    [Fact]
    public async Task Kilit_kilitleyenin_ya_da_patronun_PIN_iyle_acilir_yanlis_PIN_giristeki_gibi_sayilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var can = await o.KullaniciEkleAsync("Can", RolTuru.Kasiyer, "2580");
        await o.KullaniciEkleAsync("Ece", RolTuru.Kasiyer, "4826");
        // Each attempt unlocks the screen that Can locked; the PIN decides who gets in.
        Task<KullaniciOzeti> Ac(string pin) => o.Calistir<KimlikServisi, KullaniciOzeti>(s => s.KilitAcAsync(o.SubeId, can, pin));

        Assert.Equal(can, (await Ac("2580")).Id);
        // The boss's PIN also opens Can's lock, and the boss is the user returned.
        Assert.Equal(o.PatronId, (await Ac("1357")).Id);
        // Ece's valid PIN counts as a wrong attempt against Can; after EnFazlaYanlisDeneme such
        // attempts, Can's correct PIN is refused with a "kilitli" DomainException.
        for (var i = 0; i < Kullanici.EnFazlaYanlisDeneme; i++)
            Assert.Equal("PIN yanlış.", await Hata<UygulamaHatasi>(() => Ac("4826")));
        Assert.Contains("kilitli", await Hata<DomainException>(() => Ac("2580")));
        // The boss can still open the lock after Can is locked out, so the lockout applies to
        // Can's account only.
        Assert.Equal(o.PatronId, (await Ac("1357")).Id);
    }

    [Fact]
    public async Task Masalar_salon_ve_masalarla_gorunur_masaya_acilan_adisyon_masayi_doldurur_odeme_bosaltir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        await o.Yurut<SalonServisi>(s => s.SalonEkleAsync(o.SubeId, "Teras"));
        await o.Yurut<SalonServisi>(s => s.SalonEkleAsync(o.SubeId, "Bahçe"));
        // Salons come back in the order they were added, so index 0 is Teras; Bahçe has no tables.
        var teras = (await Plan(o))[0].Id;
        await o.Yurut<SalonServisi>(s => s.MasaEkleAsync(teras, "T2"));
        // T2 is added before T1, yet the plan is expected to list T1 first, so tables are not
        // returned in insertion order.
        await o.Yurut<SalonServisi>(s => s.MasaEkleAsync(teras, "T1"));

        var t1 = (await Masalar(o))[0];
        // Passing the table id ties the new order to T1, which then shows "Dolu" with that
        // SiparisId.
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, 1, t1.Id));
        var plan = await Plan(o);
        Assert.Equal([("Teras", 2), ("Bahçe", 0)], plan.Select(s => (s.Ad, s.Masalar.Count)));
        Assert.Equal([("T1", "Dolu", (Guid?)sepet.SiparisId), ("T2", "Boş", null)], plan[0].Masalar.Select(m => (m.Ad, m.DurumMetni, m.SiparisId)));

        // Paying the whole remaining amount in cash is expected to free every table.
        await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.Nakit, null, sepet.Kalan));
        Assert.All(await Masalar(o), m => Assert.True(m.Bos));
    }

    private static Task<IReadOnlyList<SalonSatiri>> Plan(Ortam o)
        => o.Calistir<SalonServisi, IReadOnlyList<SalonSatiri>>(s => s.MasaPlaniAsync(o.SubeId));

    /// <summary>
    /// Returns only the first salon's tables.
    /// </summary>
    private static async Task<IReadOnlyList<MasaSatiri>> Masalar(Ortam o) => (await Plan(o))[0].Masalar;

    // Teras'ta T1 ve T2; T1'e adisyon açılır.
    private static async Task<(MasaSatiri T1, MasaSatiri T2, SepetGorunumu Sepet)> DoluMasaKurAsync(Ortam o)
    {
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        await o.Yurut<SalonServisi>(s => s.SalonEkleAsync(o.SubeId, "Teras"));
        var teras = (await Plan(o))[0].Id;
        await o.Yurut<SalonServisi>(s => s.MasaEkleAsync(teras, "T1"));
        await o.Yurut<SalonServisi>(s => s.MasaEkleAsync(teras, "T2"));
        var masalar = await Masalar(o);
        // Adding one Cheesecake to T1 opens its tab; T2 stays empty.
        var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, 1, masalar[0].Id));
        return (masalar[0], masalar[1], sepet);
    }

    [Fact]
    public async Task Adisyon_bos_masaya_tasinir_eski_masa_bosalir_odeme_yeni_masayi_bosaltir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var (t1, t2, sepet) = await DoluMasaKurAsync(o);
        Task Tasi(Guid kaynak, Guid hedef) => o.Yurut<SalonServisi>(s => s.TasiAsync(kaynak, hedef, sepet.SiparisId));

        await Tasi(t1.Id, t2.Id);
        Assert.Equal([("T1", "Boş", null), ("T2", "Dolu", (Guid?)sepet.SiparisId)], (await Masalar(o)).Select(m => (m.Ad, m.DurumMetni, m.SiparisId)));
        // Moving from T2 to itself passes the ownership check but fails on the full target. Moving
        // from T1 to the full T2 fails on ownership instead, so ownership is checked before the
        // target table.
        Assert.Equal("Hedef masa boş değil.", await Hata<DomainException>(() => Tasi(t2.Id, t2.Id)));
        Assert.Equal("Adisyon bu masaya ait değil.", await Hata<DomainException>(() => Tasi(t1.Id, t2.Id)));

        await o.Calistir((SatisServisi s) => s.OdemeEkleSepetAsync(sepet.SiparisId, OdemeTipi.Nakit, null, sepet.Kalan));
        Assert.All(await Masalar(o), m => Assert.True(m.Bos));
    }

    [Fact]
    public async Task Dolu_masa_hesap_ister_bos_masa_istemez()
    {
        using var o = await Ortam.SubeliKurAsync();
        var (t1, t2, _) = await DoluMasaKurAsync(o);

        // Asking for the bill changes the full table's status text to "Hesap istendi".
        await o.Yurut<SalonServisi>(s => s.HesapIsteAsync(t1.Id));
        Assert.Equal("Hesap istendi", (await Masalar(o))[0].DurumMetni);
        Assert.Equal("Boş masa için hesap istenemez.", await Hata<DomainException>(() => o.Yurut<SalonServisi>(s => s.HesapIsteAsync(t2.Id))));
    }

    [Fact]
    public async Task Musteri_bulunur_onayla_kaydedilir_onaysiz_kayit_yalniz_musteri_sayfasi_acikken_onay_bekler()
    {
        using var o = await Ortam.SubeliKurAsync();
        var ayse = await Kayit(o, "Ayşe Işık", "05321112233");

        // A partial, spaced phone query "0532 111" finds Ayşe, who is not pending because she gave
        // KVKK consent.
        var bulunan = await o.Calistir<SadakatServisi, IReadOnlyList<MusteriKarti>>(s => s.ListeAsync(o.SubeId, "0532 111"));
        Assert.Equal([(ayse.Id, false)], bulunan.Select(m => (m.Id, m.OnayBekliyor)));
        // Without consent, a local-only registration is refused, but the cloud flow saves the
        // customer as awaiting approval.
        Assert.Equal("KVKK onayı olmadan müşteri kaydedilemez.", await Hata<DomainException>(() => Kayit(o, "Can", "05551234567", false)));
        Assert.True((await Kayit(o, "Can", "05551234567", false, bulut: true)).OnayBekliyor);
    }

    [Fact]
    public async Task Musteri_QR_i_acikken_yoklanan_onay_sayfadan_gelince_kart_tazelenir()
    {
        await using var bulut = await SadakatBulutuSunucusu.BaslatAsync("gizli");
        using var o = await Ortam.SubeliKurAsync();
        await o.Yurut<SadakatBulutServisi>(s => s.KaydetAsync(true, bulut.Adres, "gizli"));
        var can = await Kayit(o, "Can", "05551234567", false, bulut: true);
        Task<bool> OnayliMi() => o.Calistir((SadakatBulutServisi s) => s.OnayliMiAsync(can.Id));

        // Posting to the QR address plays the customer confirming on the page; the local record
        // changes only after OnaylariAlAsync pulls the approvals.
        var adres = await o.Calistir((SadakatBulutServisi s) => s.QrAdresiAsync(can.Id, o.SubeId));
        Assert.False(await OnayliMi());
        using var http = new HttpClient();
        (await http.PostAsync(adres, null)).EnsureSuccessStatusCode();
        await o.Calistir((SadakatBulutServisi s) => s.OnaylariAlAsync());

        Assert.True(await OnayliMi());
        Assert.False((await o.Calistir((SadakatServisi s) => s.KartAsync(o.SubeId, can.Id))).OnayBekliyor);
    }

    [Fact]
    public async Task Odul_secilen_kalemin_bir_adedini_bedava_yapar_odulu_olmayan_musteride_reddedilir()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        var ayse = await Kayit(o, "Ayşe Işık", "05321112233");
        var ali = await Kayit(o, "Ali Kaya", "05449998877");
        // Ten stamps are added straight through the repository for Ayşe, whose account already
        // exists because Kayit created it; Ali gets none.
        await o.Kaydet(async s => (await s.GetRequiredService<ISadakatHesabiDeposu>().MusteriIdyleGetirAsync(ayse.Id))!.DamgaEkle(10, DateTimeOffset.Now));
        // Creates an order with 2 Cheesecakes and no table, assigns the customer, and returns the
        // order id with the first reward-candidate line.
        async Task<(Guid, Guid)> Sepet(Guid musteriId)
        {
            var sepet = await o.Calistir((SatisServisi s) => s.SepeteEkleAsync(o.SubeId, o.PatronId, null, k.CheesecakeId, UrunSecimi.Yok, 2, null));
            await o.Calistir((SatisServisi s) => s.SepeteMusteriAtaAsync(sepet.SiparisId, musteriId));
            return (sepet.SiparisId, (await o.Calistir((SadakatServisi s) => s.OdulAdaylariAsync(sepet.SiparisId)))[0].Id);
        }
        Task<SepetGorunumu> Uygula((Guid Siparis, Guid Kalem) x) => o.Calistir((SadakatServisi s) => s.OdulUygulaAsync(x.Siparis, x.Kalem));

        Assert.Equal("Müşterinin kullanılabilir ödülü yok.", await Hata<UygulamaHatasi>(async () => await Uygula(await Sepet(ali.Id))));
        var yeni = await Uygula(await Sepet(ayse.Id));
        // The reward splits the 2-unit line into one paid and one free unit, so the total is 120,
        // the price of one Cheesecake.
        Assert.Equal([(1, false), (1, true)], yeni.Kalemler.Select(x => (x.Adet, x.SadakatOdulu)));
        Assert.Equal(Para.TL(120), yeni.GenelToplam);
    }

    private static Task<IReadOnlyList<SonSatis>> SonSatislar(Ortam o)
        => o.Calistir<IadeUygulamaServisi, IReadOnlyList<SonSatis>>(s => s.SonSatislarAsync(o.SubeId));

    private static Task<IadeSonucu> Iade(Ortam o, SonSatis satis, int adet, Guid? kullanici = null)
        => o.Calistir<IadeUygulamaServisi, IadeSonucu>(s => s.IadeEtAsync(satis.SiparisId,
            [new IadeKalemTalebi(satis.Kalemler[0].KalemId, adet)], "Müşteri beğenmedi", kullanici ?? o.PatronId));

    [Fact]
    public async Task Iade_secilen_adedi_geri_verir_stok_doner_vardiya_iadeyi_yazar_kart_iadesi_POS_u_bekler()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        // The shift opens with 100 in the cash drawer.
        await Veri.VardiyaAcAsync(o, 100);
        await Veri.SatAsync(o, k.LatteId, new UrunSecimi(k.OrtaId, k.SicakId), 2);
        await Veri.SatAsync(o, k.CheesecakeId, tip: OdemeTipi.KrediKarti);

        var satislar = await SonSatislar(o);
        // Newest sale first: the card Cheesecake sale (120) comes before the cash sale of 2 Lattes
        // (160).
        Assert.Equal([120m, 160m], satislar.Select(s => s.Toplam.Tutar));
        var latte = satislar[1];
        Assert.Equal(new SatisKalemiOzeti(latte.Kalemler[0].KalemId, "Latte (Sıcak, Orta)", 2, 2, Para.TL(160)), latte.Kalemler[0]);
        // Returning 1 of the 2 cash Lattes gives back 80 with a zero card part; the card
        // Cheesecake return puts its full 120 in the second, card field.
        Assert.Equal(new IadeSonucu(Para.TL(80), Para.Sifir), await Iade(o, latte, 1));
        Assert.Equal(new IadeSonucu(Para.TL(120), Para.TL(120)), await Iade(o, satislar[0], 1));

        // Tamamı iade edilen satış listeden düşer.
        Assert.Equal(1, Assert.Single(await SonSatislar(o)).Kalemler[0].IadeEdilebilir);
        var stok = await o.Oku(s => s.GetRequiredService<IStokDeposu>().GetirAsync([k.KahveId, k.SutId]));
        Assert.Equal((982m, 4800m), (stok[k.KahveId].Miktar, stok[k.SutId].Miktar));
        var onizleme = await o.Calistir((VardiyaServisi s) => s.GunSonuOnizlemeAsync(o.SubeId));
        // Expected cash is 100 opening + 160 Latte − 80 returned = 180; card is 120 − 120 = 0;
        // total returned is 80 + 120 = 200.
        Assert.Equal([("Nakit", 180m), ("KrediKarti", 0m)], onizleme.Satirlar.Select(x => (x.Anahtar, x.Sistem.Tutar)));
        Assert.Equal(200m, onizleme.ToplamIade.Tutar);
    }

    [Fact]
    public async Task Iade_yetkisiz_role_ve_sure_gecince_kasiyere_kapali_yonetici_onaylar()
    {
        using var o = await Ortam.SubeliKurAsync();
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        await Veri.SatAsync(o, k.CheesecakeId, adet: 2);
        var garson = await o.KullaniciEkleAsync("Efe", RolTuru.Garson, "2580");
        var kasiyer = await o.KullaniciEkleAsync("Can", RolTuru.Kasiyer, "4826");
        var satis = (await SonSatislar(o))[0];

        // With the branch's default permissions, a waiter may not return a sale and a cashier may.
        Assert.Equal("İade yetkiniz yok.", await Hata<UygulamaHatasi>(() => Iade(o, satis, 1, garson)));
        await Iade(o, satis, 1, kasiyer);
        // Storing a permission table with an empty role map and a zero time span makes the
        // cashier's next return need manager approval, while the boss can still return (120 for
        // one Cheesecake).
        await o.Kaydet(s => s.GetRequiredService<IYetkiTablosuDeposu>().KaydetAsync(o.SubeId, YetkiTablosu.Yukle(
            new Dictionary<RolTuru, IReadOnlyList<Yetki>>(), 100, TimeSpan.Zero)));
        Assert.Contains("yönetici onayı gerekir", await Hata<DomainException>(() => Iade(o, satis, 1, kasiyer)));
        Assert.Equal(Para.TL(120), (await Iade(o, satis, 1)).Tutar);
    }

    [Fact]
    public async Task Kasa_hareketi_gun_sonu_onizlemesinde_beklenen_nakde_yansir()
    {
        using var o = await Ortam.SubeliKurAsync();
        await Veri.VardiyaAcAsync(o, 100);
        Task Hareket(NakitHareketTuru tur, decimal tutar, string? sebep = null)
            => o.Yurut<VardiyaServisi>(s => s.NakitHareketiAsync(o.SubeId, tur, Para.TL(tutar), sebep, null, o.PatronId));

        // Cash math: 100 opening + 50 in − 30 out − 70 to the intermediate safe = 50 expected.
        await Hareket(NakitHareketTuru.Giris, 50, "Bozuk para");
        await Hareket(NakitHareketTuru.Cikis, 30, "Süt alındı");
        await Hareket(NakitHareketTuru.AraKasa, 70);
        var onizleme = await o.Calistir((VardiyaServisi s) => s.GunSonuOnizlemeAsync(o.SubeId));
        Assert.Equal(("Nakit", 50m), (onizleme.Satirlar[0].Anahtar, onizleme.Satirlar[0].Sistem.Tutar));
        // Taking out 51 when 50 is expected is refused.
        Assert.Equal("Kasada yeterli nakit yok.", await Hata<DomainException>(() => Hareket(NakitHareketTuru.Cikis, 51, "Fazla")));
        // Cash in without a reason is refused; the AraKasa movement above passed a null reason, so
        // a reason is not needed for every kind.
        Assert.Equal("Sebep boş olamaz.", await Hata<DomainException>(() => Hareket(NakitHareketTuru.Giris, 10)));
    }
}
