/*
 * Checks the panel service's settings, activation and periodic sending, both against a stub panel
 * server and against input validation. The tests focus on what ends up stored and which messages
 * reach the screen, and each one uses a fresh environment.
 */
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Infrastructure;
using PrileNix.Stubs;

namespace PrileNix.Tests.Servisler;

public sealed class PanelTestleri
{
    [Fact]
    public async Task Aktivasyon_kodu_ve_yazilan_anahtar_sunucu_reddedince_saklanmaz()
    {
        // The stub rejects both the activation code and a typed key with 403. Both errors carry
        // the same text the HTTP client builds for that status, and neither leaves an active flag
        // or a key behind.
        await using var sunucu = await PanelSunucusu.BaslatAsync();
        using var ortam = await Ortam.KurAsync();
        await ortam.Yurut<PanelServisi>(s => s.KaydetAsync(false, sunucu.Adres, ""));

        var kod = await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Calistir<PanelServisi, string>(s => s.AktiveEtAsync("SATICI-1234")));
        var anahtar = await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Yurut<PanelServisi>(s => s.KaydetAsync(true, sunucu.Adres, "YAZILAN-ANAHTAR")));

        Assert.Equal(PanelHttpIstemcisi.HataMetni(403), kod.Message);
        Assert.Equal(PanelHttpIstemcisi.HataMetni(403), anahtar.Message);
        var durum = await ortam.Calistir<PanelServisi, PanelDurumu>(s => s.DurumAsync());
        Assert.Equal((false, ""), (durum.Aktif, durum.Anahtar));
    }

    [Fact]
    public async Task Panel_kapali_ya_da_aktive_edilmemisken_periyodik_gonderim_bir_sey_yapmaz()
    {
        using var ortam = await Ortam.SubeliKurAsync();
        // With no settings, and again with the panel disabled, sending returns (false, null) and
        // attempts nothing.
        var ilk = await ortam.Calistir<PanelServisi, PanelGonderimSonucu>(s => s.GonderAsync(ortam.SubeId, false));

        await ortam.Yurut<PanelServisi>(s => s.KaydetAsync(false, " https://panel.example/ ", ""));
        var sonra = await ortam.Calistir<PanelServisi, PanelGonderimSonucu>(s => s.GonderAsync(ortam.SubeId, true));

        Assert.Equal(new PanelGonderimSonucu(false, null), ilk);
        Assert.Equal(new PanelGonderimSonucu(false, null), sonra);
        var durum = await ortam.Calistir<PanelServisi, PanelDurumu>(s => s.DurumAsync());
        // The address is stored trimmed of spaces but keeps its trailing slash.
        Assert.Equal(new PanelDurumu(false, "https://panel.example/", "", null, null), durum);
    }

    [Fact]
    public async Task Kurallar_ve_hatalar_ekranin_gosterebilecegi_mesajla_doner()
    {
        using var ortam = await Ortam.KurAsync();
        async Task<string> Hata(Func<PanelServisi, Task> islem) =>
            (await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Yurut(islem))).Message;

        // Activation needs an address first. An address without a scheme is refused as invalid,
        // and so is an active panel with an empty address. A blank code is refused outright.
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
