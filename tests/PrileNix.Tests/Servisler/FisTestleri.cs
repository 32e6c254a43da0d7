/*
 * Tests receipt settings and printing through FisServisi. A file-writing printer stub is
 * registered in the container, so every printed receipt can be read back as text. The tests cover
 * default and saved settings, and a test print that uses the settings passed in. They also cover
 * sale receipts gated by printer name, the auto-print flag and a force flag, and receipts for
 * online orders pulled from a local Migros relay stub.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Online;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class FisTestleri
{
    /// <summary>
    /// A baseline active setup: stub printer, 80 mm paper, auto-print on. Tests change single
    /// fields of it with `with`.
    /// </summary>
    private static readonly FisAyarlari Acik = new(true, DosyaYazici.Ad, 80, true, "", "", false);

    // Yazıcı, programın kendi yazıcısını kaydettiği gibi kapsayıcıya kaydedilir; fişler ortamın klasörüne yazılır.
    private static async Task<(Ortam, DosyaYazici)> KurAsync()
    {
        DosyaYazici? yazici = null;
        // The factory reads the captured yazici only when IFisYazicisi is resolved; the variable
        // is set on the next line because its folder depends on o.Klasor, which exists only after
        // the environment is built.
        var o = await Ortam.SubeliKurAsync(s => s.AddSingleton<IFisYazicisi>(_ => yazici!));
        yazici = new DosyaYazici(Path.Combine(o.Klasor, "fisler"));
        return (o, yazici);
    }

    private static Task Kaydet(Ortam o, FisAyarlari ayar) => o.Yurut((FisServisi s) => s.KaydetAsync(o.SubeId, ayar));

    [Fact]
    public async Task Fis_ayarlari_okunur_kaydedilir_deneme_fisi_ekrandaki_ayarla_basilir()
    {
        var (o, yazici) = await KurAsync();
        using var _ = o;
        var okunan = await o.Calistir((FisServisi s) => s.AyarlariOkuAsync(o.SubeId));
        // Before anything is saved, receipts are inactive, the paper is 80 mm, and both auto-print
        // and the no-fiscal-value note are on.
        Assert.Equal((false, 80, true, true), (okunan.Aktif, okunan.KagitMm, okunan.OtomatikYazdir, okunan.MaliDegeriYokNotu));
        // The business name comes from the "Deneme Kafe" branch that SubeliKurAsync seeds.
        Assert.Equal("Deneme Kafe", await o.Calistir((FisServisi s) => s.IsletmeAdiOkuAsync()));
        // YaziciAdlari is synchronous, so it is wrapped in Task.FromResult to fit Calistir.
        Assert.Equal([DosyaYazici.Ad], await o.Calistir((FisServisi s) => Task.FromResult(s.YaziciAdlari())));

        var ayar = new FisAyarlari(true, DosyaYazici.Ad, 58, false, "Moda Cd. 5", "Yine bekleriz", true);
        await Kaydet(o, ayar);
        Assert.Equal(ayar, await o.Calistir((FisServisi s) => s.AyarlariOkuAsync(o.SubeId)));

        // The test print uses the settings it is given, not the saved ones: the unsaved UstMetin
        // appears on it even though "Moda Cd. 5" is stored.
        await o.Yurut((FisServisi s) => s.DenemeYazdirAsync(ayar with { UstMetin = "Kaydedilmemiş adres" }));
        var fis = Assert.Single(yazici.Fisler());
        Assert.Contains("Kaydedilmemiş adres", fis);
        // With 58 mm paper, the separator line is 32 dashes.
        Assert.Contains(new string('-', 32) + Environment.NewLine, fis);
        Assert.Matches(@"TOPLAM\s+252,00 ₺", fis);
        // MaliDegeriYokNotu is true in ayar, so the note is the receipt's last line.
        Assert.EndsWith("MALİ DEĞERİ YOKTUR" + Environment.NewLine, fis);
    }

    [Fact]
    public async Task Odenen_satisin_fisi_yazici_ayarliysa_basilir_elle_basma_otomatik_kapaliyken_de_basar()
    {
        var (o, yazici) = await KurAsync();
        using var _ = o;
        var k = await Veri.KatalogKurAsync(o);
        await Veri.VardiyaAcAsync(o);
        var sepet = await Veri.SatAsync(o, k.CheesecakeId, adet: 2);
        Task<bool> Bas(bool zorla) => o.Calistir((FisServisi s) =>
            s.SatisFisiYazdirAsync(o.SubeId, sepet, "Ayşe", null, "Para üstü: 10,00 ₺", zorla));

        // An empty printer name blocks printing even with auto-print on, and the method returns
        // false.
        await Kaydet(o, Acik with { YaziciAdi = "" });
        Assert.False(await Bas(false));
        await Kaydet(o, Acik);
        Assert.True(await Bas(false));
        // With auto-print off, only a forced print (zorla true) goes out, so two receipts exist in
        // total and index 1 is this one.
        await Kaydet(o, Acik with { OtomatikYazdir = false });
        Assert.True(await Bas(true));

        Assert.Equal(2, yazici.Fisler().Count);
        var fis = yazici.Fisler()[1];
        // 2 x Cheesecake at 240,00 ₺ means 120 ₺ each.
        Assert.Matches(@"2 x Cheesecake\s+240,00 ₺", fis);
        Assert.Contains("Kasiyer: Ayşe", fis);
        Assert.Contains("Para üstü: 10,00 ₺", fis);
    }

    [Fact]
    public async Task Yazdirilacak_online_siparisin_fisi_basilir()
    {
        var (o, yazici) = await KurAsync();
        using var _ = o;
        await using var migros = await MigrosRelaySunucusu.BaslatAsync("anahtar", "sir");
        // The key and secret match the ones the relay stub was started with, and the stub's
        // address is passed in as the endpoint.
        await o.Yurut((OnlineAyarServisi s) => s.KaydetAsync(OnlinePlatform.MigrosYemek,
            new PlatformAyari(true, "", "anahtar", "sir", false, "", "", 20, false, true, false, migros.Adres)));
        migros.SiparisEkle(new("B7", [new("Türk Kahvesi", 1, 80m)], "Ayla Demir", "Moda Cd. 12"));
        // Sync stores the stub's order B7 (one Türk Kahvesi at 80 ₺) in the database, where
        // YazdirilacaklarAsync picks it up as the one order to print.
        await o.Calistir((OnlineSiparisServisi s) => s.SenkronizeVeOzetAsync(o.SubeId));
        await Kaydet(o, Acik);

        var siparis = Assert.Single(await o.Calistir((OnlineSiparisServisi s) => s.YazdirilacaklarAsync(o.SubeId)));
        Assert.True(await o.Calistir((FisServisi f) => f.OnlineSiparisFisiYazdirAsync(o.SubeId, siparis)));
        var fis = Assert.Single(yazici.Fisler());
        Assert.Contains("Migros Yemek", fis);
        Assert.Contains("Sipariş #B7", fis);
        Assert.Matches(@"TOPLAM\s+80,00 ₺", fis);
    }
}
