/*
 * Drives online-order handling for two delivery platforms against local stub servers that play
 * each platform's side of the API. KurAsync starts the matching stub and saves platform settings
 * pointing at it, then returns the environment, the stub and the settings together. Orders are
 * queued on the stub and pulled in by a sync. They are then read, accepted, printed, cancelled or
 * advanced through the order service, and each test checks both the local record and the state the
 * stub reports. Disposing the Kurulum record closes the environment first and the stub server
 * second.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;
using PrileNix.Infrastructure;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class OnlineSiparisTestleri
{
    /// <summary>
    /// Short aliases let the two platforms fit into attribute arguments and comparisons.
    /// </summary>
    private const OnlinePlatform Trendyol = OnlinePlatform.TrendyolYemek, Migros = OnlinePlatform.MigrosYemek;

    /// <summary>
    /// Bundles what a test needs to reach both sides: the environment, the stub for checking
    /// platform-side state, and the saved settings so variants can be derived with `with`.
    /// </summary>
    private sealed record Kurulum(Ortam Ortam, IPlatformSunucusu Sunucu, PlatformAyari Ayar) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            Ortam.Dispose();
            await Sunucu.DisposeAsync();
        }
    }

    // Kasa ve platformun yerine geçen sunucu; platform ayarı sunucuyu gösterir, varsayılan hazırlık 25 dk.
    private static async Task<Kurulum> KurAsync(OnlinePlatform platform, bool aktif = true, bool otomatikKabul = true)
    {
        var ortam = await Ortam.SubeliKurAsync();
        // Trendyol's stub also takes the seller id "4711" that the settings carry; Migros's stub
        // needs only the key pair.
        IPlatformSunucusu sunucu = platform == Trendyol
            ? await TrendyolYemekSunucusu.BaslatAsync("4711", "anahtar", "sir")
            : await MigrosRelaySunucusu.BaslatAsync("anahtar", "sir");
        var ayar = new PlatformAyari(aktif, "4711", "anahtar", "sir", false, "", "kasa@ornek.com", 25, true, true, otomatikKabul, sunucu.Adres);
        // Settings are saved through the same service the app uses, so any validation or
        // normalisation applied on save also applies here.
        await ortam.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(platform, ayar));
        return new Kurulum(ortam, sunucu, ayar);
    }

    // Müşterinin platformdan verdiği tek satırlık sipariş.
    private static PlatformSiparisi Siparis(string kod, decimal tutar, bool kendiKurye = false)
        => new(kod, [new("Türk Kahvesi", 1, tutar)], "Ayla Demir", "Moda Cd. 12", KendiKurye: kendiKurye);

    /// <summary>
    /// One sync pulls orders from the active platforms and returns a summary; a connection failure
    /// shows up in its Hata rather than as an exception.
    /// </summary>
    private static Task<OnlineOzet> SenkronAsync(Ortam o)
        => o.Calistir<OnlineSiparisServisi, OnlineOzet>(s => s.SenkronizeVeOzetAsync(o.SubeId));

    private static Task<int> YeniSayisiAsync(Ortam o) => o.Calistir<OnlineSiparisServisi, int>(s => s.YeniSayisiAsync(o.SubeId));

    private static Task<int> IptalSayisiAsync(Ortam o)
        => o.Calistir<OnlineSiparisServisi, int>(s => s.GorulmemisIptalSayisiAsync(o.SubeId));

    private static Task<IReadOnlyList<YazdirilacakOnlineSiparis>> YazdirilacaklarAsync(Ortam o)
        => o.Calistir<OnlineSiparisServisi, IReadOnlyList<YazdirilacakOnlineSiparis>>(s => s.YazdirilacaklarAsync(o.SubeId));

    private static Task KabulEtAsync(Ortam o, Guid id, int dakika) => o.Yurut<OnlineSiparisServisi>(s => s.KabulEtAsync(id, dakika));

    private static Task<OnlineSiparis?> SiparisAsync(Ortam o, OnlinePlatform platform, string disKimlik)
        => o.Oku(s => s.GetRequiredService<IOnlineSiparisDeposu>().DisKimlikleGetirAsync(platform, disKimlik));

    [Theory]
    [InlineData(Trendyol, "Satıcı ID, API Key veya API Secret hatalı (401)")]
    [InlineData(Migros, "Migros Yemek: Aracı anahtarı ya da Migros API anahtarı geçersiz.")]
    public async Task Platform_ayarlari_kaydedilir_ve_baglanti_sinanir(OnlinePlatform platform, string yanlisBilgiMesaji)
    {
        await using var k = await KurAsync(platform);

        var okunan = await k.Ortam.Calistir<OnlineAyarServisi, PlatformAyari>(s => s.OkuAsync(platform));
        // Reading the settings back gives a value equal to the one saved.
        Assert.Equal(k.Ayar, okunan);
        Assert.StartsWith("Bağlantı başarılı. Restoran",
            await k.Ortam.Calistir<OnlineAyarServisi, string>(s => s.TestEtAsync(platform, okunan)));
        // Only the secret is changed, so the platform-specific rejection message shows that the
        // credentials really travel with the connection test.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() =>
            k.Ortam.Calistir<OnlineAyarServisi, string>(s => s.TestEtAsync(platform, okunan with { ApiSecret = "yanlis" })));
        Assert.StartsWith(yanlisBilgiMesaji, hata.Message);
    }

    [Theory]
    [InlineData(Trendyol, "Picking")]
    [InlineData(Migros, "Hazirlaniyor")]
    public async Task Yeni_siparis_senkronda_gelir_ve_otomatik_kabul_edilir(OnlinePlatform platform, string kabulDurumu)
    {
        await using var k = await KurAsync(platform);
        // The order total should come to 2×60 + 1×10 + 20 delivery = 150, which is checked below
        // as Para.TL(150m).
        var disKimlik = k.Sunucu.SiparisEkle(new("A1", [new("Türk Kahvesi", 2, 60m), new("Su", 1, 10m)], "Ayla Demir", "Moda Cd. 12",
            TeslimatUcreti: 20m, KendiKurye: true));

        // With auto-accept on, the sync reports no error, and the order appears as an auto-accept
        // candidate carrying the 25-minute default preparation time.
        Assert.Equal(new OnlineOzet(true, true, null), await SenkronAsync(k.Ortam));
        Assert.Equal(1, await YeniSayisiAsync(k.Ortam));
        var (id, dakika) = Assert.Single(await k.Ortam.Calistir<OnlineSiparisServisi, IReadOnlyList<OtomatikKabulAdayi>>(
            s => s.OtomatikKabulAdaylariAsync(k.Ortam.SubeId)));
        Assert.Equal(25, dakika);
        // Accepting pushes the platform's own state name to the stub (Picking or Hazirlaniyor) and
        // removes the order from the new count.
        await KabulEtAsync(k.Ortam, id, dakika);

        Assert.Equal(kabulDurumu, k.Sunucu.Durum(disKimlik));
        if (k.Sunucu is TrendyolYemekSunucusu trendyol) Assert.Equal(25, trendyol.HazirlamaDk(disKimlik));
        Assert.Equal(0, await YeniSayisiAsync(k.Ortam));
        var siparis = await SiparisAsync(k.Ortam, platform, disKimlik);
        Assert.Equal((OnlineDurum.Hazirlaniyor, 25, Para.TL(150m), true, false),
            (siparis!.Durum, siparis.HazirlamaDakika, siparis.Toplam, siparis.KendiKurye, siparis.GelAl));
        // Line amounts are line totals: two coffees at 60 are stored as 120.
        Assert.Equal([("Türk Kahvesi", 2, 120m), ("Su", 1, 10m)], siparis.Kalemler.Select(x => (x.Ad, x.Adet, x.Tutar.Tutar)));
        Assert.Equal(("Ayla Demir", "Moda Cd. 12"), (siparis.MusteriAdi, siparis.Adres));
    }

    [Theory, InlineData(Trendyol), InlineData(Migros)]
    public async Task Yazdirilacak_siparis_bir_kez_listelenir(OnlinePlatform platform)
    {
        await using var k = await KurAsync(platform, otomatikKabul: false);
        k.Sunucu.SiparisEkle(Siparis("B7", 80m));
        await SenkronAsync(k.Ortam);

        var liste = await YazdirilacaklarAsync(k.Ortam);
        Assert.Equal("B7", Assert.Single(liste).Kod);
        // Marking as printed uses local ids; the second sync must not put B7 back on the print
        // list.
        await k.Ortam.Yurut<OnlineSiparisServisi>(s => s.YazdirildiIsaretleAsync(liste.Select(l => l.Id).ToList()));
        await SenkronAsync(k.Ortam);
        Assert.Empty(await YazdirilacaklarAsync(k.Ortam));
    }

    [Theory, InlineData(Trendyol), InlineData(Migros)]
    public async Task Platformda_iptal_edilen_siparis_gorulene_kadar_sayilir(OnlinePlatform platform)
    {
        await using var k = await KurAsync(platform, otomatikKabul: false);
        var disKimlik = k.Sunucu.SiparisEkle(Siparis("C3", 60m));
        await SenkronAsync(k.Ortam);
        Assert.Equal(0, await IptalSayisiAsync(k.Ortam));

        // A customer cancel on the platform is picked up at the next sync. It counts as an unseen
        // cancel, leaves the new count and is not offered for printing.
        k.Sunucu.MusteriIptalEtti(disKimlik);
        await SenkronAsync(k.Ortam);
        Assert.Equal((1, 0), (await IptalSayisiAsync(k.Ortam), await YeniSayisiAsync(k.Ortam)));
        Assert.Empty(await YazdirilacaklarAsync(k.Ortam));
        // Marking the cancels as seen resets the count to zero.
        await k.Ortam.Yurut<OnlineSiparisServisi>(s => s.IptalleriGorulduIsaretleAsync(k.Ortam.SubeId));
        Assert.Equal(0, await IptalSayisiAsync(k.Ortam));
    }

    [Fact]
    public async Task Kapali_platform_senkronda_pasif_gorunur_ve_sorulmaz()
    {
        // An inactive platform is skipped by sync, so the queued order never arrives and both
        // summary flags are false.
        await using var k = await KurAsync(Migros, aktif: false);
        k.Sunucu.SiparisEkle(Siparis("D1", 40m));

        Assert.Equal(new OnlineOzet(false, false, null), await SenkronAsync(k.Ortam));
        Assert.Equal(0, await YeniSayisiAsync(k.Ortam));
    }

    [Fact]
    public async Task Baglanti_hatasi_ozete_yazilir_ve_oteki_platform_senkron_olur()
    {
        await using var k = await KurAsync(Trendyol, otomatikKabul: false);
        // A second stub is started for Migros because the settings record from KurAsync points at
        // the Trendyol stub.
        await using var migros = await MigrosRelaySunucusu.BaslatAsync("anahtar", "sir");
        await k.Ortam.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(Migros, k.Ayar with { RelayAdresi = migros.Adres }));
        // Only Trendyol's secret is broken. The error comes back prefixed with that platform's
        // name, and Migros's M1 still arrives.
        await k.Ortam.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(Trendyol, k.Ayar with { ApiSecret = "yanlis" }));
        k.Sunucu.SiparisEkle(Siparis("T1", 10m));
        migros.SiparisEkle(Siparis("M1", 20m));

        Assert.StartsWith("Trendyol Yemek: Satıcı ID, API Key veya API Secret hatalı", (await SenkronAsync(k.Ortam)).Hata);
        Assert.Equal(1, await YeniSayisiAsync(k.Ortam));

        // Restoring the right secret lets the next sync fetch T1, which brings the count to two
        // new orders.
        await k.Ortam.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(Trendyol, k.Ayar));
        Assert.Null((await SenkronAsync(k.Ortam)).Hata);
        Assert.Equal(2, await YeniSayisiAsync(k.Ortam));
    }

    [Fact]
    public async Task Elli_pakedi_asan_liste_sayfa_sayfa_gelir()
    {
        await using var k = await KurAsync(Trendyol, otomatikKabul: false);
        // 51 orders is one more than fifty, so seeing all 51 arrive shows the sync keeps fetching
        // past the first batch.
        for (var i = 0; i < 51; i++) k.Sunucu.SiparisEkle(Siparis("P" + i, 10m));

        await SenkronAsync(k.Ortam);
        Assert.Equal(51, await YeniSayisiAsync(k.Ortam));
    }

    [Fact]
    public async Task Gecersiz_sure_ya_da_platform_reddi_siparisi_kabul_ettirmez()
    {
        await using var k = await KurAsync(Trendyol, otomatikKabul: false);
        // A default preparation time of 0 minutes is refused on save.
        await Assert.ThrowsAsync<UygulamaHatasi>(() =>
            k.Ortam.Yurut<OnlineAyarServisi>(s => s.KaydetAsync(Trendyol, k.Ayar with { VarsayilanHazirlikDk = 0 })));
        var disKimlik = k.Sunucu.SiparisEkle(Siparis("E5", 90m));
        await SenkronAsync(k.Ortam);
        var id = (await SiparisAsync(k.Ortam, Trendyol, disKimlik))!.Id;

        // Accepting with 0 minutes fails in the domain, and the platform still shows Created.
        await Assert.ThrowsAsync<DomainException>(() => KabulEtAsync(k.Ortam, id, 0));
        Assert.Equal("Created", k.Sunucu.Durum(disKimlik));

        k.Sunucu.MusteriIptalEtti(disKimlik);
        // Once the customer has cancelled, the platform answers the accept with 409. The local
        // order stays new until the next sync turns it into a cancel.
        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => KabulEtAsync(k.Ortam, id, 20));
        Assert.Contains("409", hata.Message);
        Assert.Equal(1, await YeniSayisiAsync(k.Ortam));
        await SenkronAsync(k.Ortam);
        Assert.Equal((1, 0), (await IptalSayisiAsync(k.Ortam), await YeniSayisiAsync(k.Ortam)));
    }

    [Fact]
    public async Task Eski_veritabanindaki_siparisler_yazdirilmis_ve_gorulmus_sayilir()
    {
        await using var k = await KurAsync(Migros, otomatikKabul: false);
        k.Sunucu.SiparisEkle(Siparis("F1", 30m));
        k.Sunucu.MusteriIptalEtti(k.Sunucu.SiparisEkle(Siparis("F2", 30m)));
        await SenkronAsync(k.Ortam);
        // Dropping the two flag columns with raw SQL gives a database without them; the connection
        // is closed before the schema is prepared again.
        await using (var baglanti = new SqliteConnection($"Data Source={k.Ortam.DbYolu}"))
        {
            await baglanti.OpenAsync();
            var komut = baglanti.CreateCommand();
            komut.CommandText = "ALTER TABLE OnlineSiparisler DROP COLUMN Yazdirildi; ALTER TABLE OnlineSiparisler DROP COLUMN IptalGoruldu;";
            await komut.ExecuteNonQueryAsync();
        }

        // Preparing the database again restores the columns and treats existing rows as already
        // printed and already seen, so neither F1 nor the cancelled F2 shows up.
        await k.Ortam.Hizmetler.VeritabaniniHazirlaAsync();
        Assert.Empty(await YazdirilacaklarAsync(k.Ortam));
        Assert.Equal(0, await IptalSayisiAsync(k.Ortam));
    }

    [Theory, InlineData(Trendyol), InlineData(Migros)]
    public async Task Siparis_kabul_kurye_hazir_yola_cikti_teslim_ve_iptal_edilir_magaza_ve_urun_kapatilir(OnlinePlatform platform)
    {
        await using var k = await KurAsync(platform, otomatikKabul: false);
        var o = k.Ortam;
        var teslimEdilen = k.Sunucu.SiparisEkle(Siparis("K1", 100m, kendiKurye: true));
        var iptalEdilen = k.Sunucu.SiparisEkle(Siparis("K2", 50m));
        await SenkronAsync(o);
        var kuryeId = await o.Calistir((KuryeServisi s) => s.KaydetAsync(o.SubeId, null, "Mert", null));
        // Finds a row in the order list by its short code, reading the list again on each call so
        // that state changes are visible.
        async Task<OnlineSiparisSatiri> Satir(string kod) =>
            (await o.Calistir<OnlineSiparisServisi, IReadOnlyList<OnlineSiparisSatiri>>(s => s.ListeAsync(o.SubeId))).Single(x => x.Kod == kod);
        Task Yurut(Func<OnlineSiparisServisi, Task> islem) => o.Yurut(islem);

        var id = (await Satir("K1")).Id;
        // K1 goes through accept, courier assignment, ready, on the way and delivered. The final
        // row shows the courier's name, the 15 minutes given at accept and the 100 total.
        await KabulEtAsync(o, id, 15);
        await Yurut(s => s.KuryeAtaAsync(id, kuryeId));
        await Yurut(s => s.HazirAsync(id));
        await Yurut(s => s.YolaCiktiAsync(id));
        await Yurut(s => s.TeslimEtAsync(id));
        var k1 = await Satir("K1");
        Assert.Equal(("Teslim edildi", "Mert", 15, 100m), (k1.DurumAdi, k1.KuryeAdi, k1.HazirlamaDakika, k1.Toplam.Tutar));
        // Each platform names the delivered state differently on its own side.
        Assert.Equal(platform == Trendyol ? "Delivered" : "Teslim", k.Sunucu.Durum(teslimEdilen));

        var k2 = await Satir("K2");
        // The first cancel reason offered for the row is used, and its name becomes the row's
        // cancel reason.
        var neden = k2.IptalNedenleri[0];
        await Yurut(s => s.IptalEtAsync(k2.Id, neden));
        k2 = await Satir("K2");
        Assert.Equal(("İptal", neden.Ad), (k2.DurumAdi, k2.IptalNedeni));
        Assert.Equal(platform == Trendyol ? "UnSupplied" : "Iptal", k.Sunucu.Durum(iptalEdilen));
        // For Trendyol, fetching the orders again through the client shows the cancelled order
        // coming back with no items.
        if (platform == Trendyol)
            Assert.Empty((await o.Hizmetler.GetServices<IOnlinePlatformIstemcisi>().Single(i => i.Platform == Trendyol)
                .SiparisleriGetirAsync(k.Ayar, DateTimeOffset.UtcNow.AddHours(-1))).Single(x => x.DisKimlik == iptalEdilen).Kalemler);
        // A cancel made from the register does not count as an unseen cancel; only platform-side
        // customer cancels do.
        Assert.Equal(0, await IptalSayisiAsync(o));

        // Closing the store updates both the local platform status and the stub's own flag, while
        // Entegre stays true.
        await Yurut(s => s.MagazaDurumuAyarlaAsync(platform, false));
        var kutu = (await o.Calistir<OnlineSiparisServisi, IReadOnlyList<OnlinePlatformDurumu>>(s => s.PlatformlarAsync())).Single(p => p.Platform == platform);
        Assert.Equal((true, false, false), (kutu.Entegre, kutu.MagazaAcik, k.Sunucu.MagazaAcik));
        Task<IReadOnlyList<OnlineMenuKategori>> Menu() => o.Calistir<OnlineSiparisServisi, IReadOnlyList<OnlineMenuKategori>>(s => s.MenuAsync(platform));
        var urun = (await Menu()).SelectMany(c => c.Urunler).First();
        // After one product is closed, reading the menu again shows that product as not open.
        await Yurut(s => s.UrunDurumuAyarlaAsync(platform, urun.Kimlik, false));
        Assert.False((await Menu()).SelectMany(c => c.Urunler).Single(u => u.Kimlik == urun.Kimlik).Acik);
    }
}
