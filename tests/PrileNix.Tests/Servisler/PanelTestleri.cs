using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Infrastructure;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class PanelTestleri
{
    // Hakkında sekmesi lisans metnini böyle türetir.
    private static string LisansMetni(PanelDurumu panel) => panel.Aktif && panel.Anahtar.Length > 0
        ? "Etkin (aktivasyon koduyla bağlandı)"
        : "Aktivasyon yapılmadı. Satıcınızdan aldığınız kodu Boss paneli sekmesine girin.";

    [Fact]
    public async Task Aktivasyon_kodu_reddedilir_ve_lisans_yapilmadi_kalir()
    {
        await using var sunucu = await PanelSunucusu.BaslatAsync();
        using var ortam = await Ortam.KurAsync();
        await ortam.Yurut<PanelServisi>(s => s.KaydetAsync(false, sunucu.Adres, ""));

        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Calistir<PanelServisi, string>(s => s.AktiveEtAsync("SATICI-1234")));

        Assert.Equal(PanelHttpIstemcisi.HataMetni(403), hata.Message);
        var panel = await ortam.Calistir<PanelServisi, PanelDurumu>(s => s.AyarlariOkuAsync());
        Assert.StartsWith("Aktivasyon yapılmadı.", LisansMetni(panel));
    }

    [Fact]
    public async Task Panel_kapali_ya_da_aktive_edilmemisken_periyodik_gonderim_bir_sey_yapmaz()
    {
        using var ortam = await Ortam.SubeliKurAsync();
        var ilk = await ortam.Calistir<PanelServisi, PanelGonderimSonucu>(s => s.GonderAsync(ortam.SubeId, false));

        await ortam.Yurut<PanelServisi>(s => s.KaydetAsync(false, " https://panel.example/ ", ""));
        var sonra = await ortam.Calistir<PanelServisi, PanelGonderimSonucu>(s => s.GonderAsync(ortam.SubeId, true));

        Assert.Equal(new PanelGonderimSonucu(false, null), ilk);
        Assert.Equal(new PanelGonderimSonucu(false, null), sonra);
        var durum = await ortam.Calistir<PanelServisi, PanelDurumu>(s => s.DurumAsync());
        Assert.Equal(new PanelDurumu(false, "https://panel.example/", "", null, null), durum);
    }

    [Fact]
    public async Task Kurallar_ve_hatalar_ekranin_gosterebilecegi_mesajla_doner()
    {
        using var ortam = await Ortam.KurAsync();
        async Task<string> Hata(Func<PanelServisi, Task> islem) =>
            (await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Yurut(islem))).Message;

        Assert.Contains("Önce panel adresini", await Hata(s => s.AktiveEtAsync("KOD")));
        Assert.Contains("geçersiz", await Hata(s => s.KaydetAsync(false, "panel.example", "")));
        Assert.Contains("geçersiz", await Hata(s => s.KaydetAsync(true, "", "ANAHTAR")));
        Assert.Equal("Aktivasyon kodunu yazın.", await Hata(s => s.AktiveEtAsync("  ")));
        // Kullanıcı listesi, eşleştirme ve oturum kapatma aktivasyonsuz sunucuya gitmez.
        Assert.Contains("aktivasyon yapılmadı", await Hata(s => s.KullanicilarAsync()));
        Assert.Contains("aktivasyon yapılmadı", await Hata(s => s.EslestirmeAdresiAsync()));
        Assert.Contains("aktivasyon yapılmadı", await Hata(s => s.OturumlariKapatAsync()));
    }
}
