/*
 * Runs login and setup through the services the test environment resolves. It covers three flows:
 * setup detection before and after a branch exists, login by username and PIN with lockout, and a
 * temporary PIN that must be replaced. Each test builds its own environment, and every login goes
 * through the branch id that environment created.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Isletme;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Ortak;

namespace PrileNix.Tests.Servisler;

public sealed class KimlikTestleri
{
    /// <summary>
    /// Logs in against the environment's branch and returns the whole login result, so tests can
    /// read both the user and the PinDegismeli flag.
    /// </summary>
    private static Task<KimlikServisi.GirisSonucu> Giris(Ortam ortam, string ad, string pin) =>
        ortam.Calistir<KimlikServisi, KimlikServisi.GirisSonucu>(s => s.GirisYapAsync(ortam.SubeId, ad, pin));

    [Fact]
    public async Task Yeni_veritabani_kuruluma_gider_sube_kurulunca_girise()
    {
        using var ortam = await Ortam.KurAsync();
        // A fresh database has no branch, so setup reports null; adding one Sube is enough for the
        // same call to return that branch's id.
        Assert.Null(await ortam.Calistir<KurulumServisi, Guid?>(s => s.KurulduSubeIdAsync()));

        var sube = new Sube("Köşe Kafe");
        await ortam.Kaydet(s => s.GetRequiredService<ISubeDeposu>().EkleAsync(sube));

        Assert.Equal(sube.Id, await ortam.Calistir<KurulumServisi, Guid?>(s => s.KurulduSubeIdAsync()));
    }

    [Fact]
    public async Task Kullanici_adi_ve_PIN_ile_giris_yanlis_PIN_reddedilir_sinirda_kilitlenir()
    {
        using var ortam = await Ortam.SubeliKurAsync();

        // The padded, unaccented " Ayse " still matches, so the name is trimmed and matched
        // loosely; the result is the seeded owner, who holds user-management rights.
        var sonuc = await Giris(ortam, " Ayse ", "1357");
        var ozet = KullaniciOzeti.Olustur(sonuc.Kullanici);
        Assert.Equal((ortam.PatronId, "Ayşe", true), (ozet.Id, ozet.Ad, ozet.Patron));
        Assert.True(ozet.YetkiliMi(EkranYetkisi.KullaniciYonet));
        Assert.False(sonuc.PinDegismeli);

        // An unknown user gets exactly the same message as a wrong PIN, so the reply does not
        // reveal which part was wrong.
        var bilinmeyen = await Assert.ThrowsAsync<UygulamaHatasi>(() => Giris(ortam, "mehmet", "1357"));
        Assert.Equal("Kullanıcı adı ya da PIN yanlış.", bilinmeyen.Message);
        // Exactly EnFazlaYanlisDeneme wrong PINs fail with the ordinary message; after that even
        // the right PIN fails with a DomainException mentioning the lock.
        for (var i = 0; i < Kullanici.EnFazlaYanlisDeneme; i++)
        {
            var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => Giris(ortam, "ayse", "2468"));
            Assert.Equal("Kullanıcı adı ya da PIN yanlış.", hata.Message);
        }

        var kilit = await Assert.ThrowsAsync<DomainException>(() => Giris(ortam, "ayse", "1357"));
        Assert.Contains("kilitli", kilit.Message);
    }

    [Fact]
    public async Task Gecici_PIN_ile_giren_kendi_PIN_ini_degistirir()
    {
        using var ortam = await Ortam.SubeliKurAsync();
        // Filled inside the save callback, so it holds the real id only after Kaydet has
        // completed.
        Guid canId = default;
        await ortam.Kaydet(async s =>
        {
            var hasher = s.GetRequiredService<IParolaHasher>();
            var can = Kullanici.Olustur(ortam.SubeId, "Can", "can", RolTuru.Kasiyer, "2580", hasher);
            // The temporary PIN replaces 2580, so the login below must use 1111 and comes back
            // flagged for a change.
            can.GeciciPinVer("1111", ortam.PatronId, hasher, DateTimeOffset.Now);
            await s.GetRequiredService<IKullaniciDeposu>().EkleAsync(can);
            canId = can.Id;
        });
        Assert.True((await Giris(ortam, "can", "1111")).PinDegismeli);

        Task Degistir(string eski, string yeni) => ortam.Yurut<KimlikServisi>(s => s.PinDegistirAsync(canId, eski, yeni));
        // The current PIN is checked first, so 9999 fails; then the new PIN's rules apply, and
        // 4567 is refused as a run of consecutive digits.
        Assert.Equal("Mevcut PIN yanlış.", (await Assert.ThrowsAsync<DomainException>(() => Degistir("9999", "4826"))).Message);
        Assert.Contains("ardışık", (await Assert.ThrowsAsync<DomainException>(() => Degistir("1111", "4567"))).Message);
        await Degistir("1111", "4826");

        // After the change the flag clears, and the temporary PIN no longer logs in.
        Assert.False((await Giris(ortam, "can", "4826")).PinDegismeli);
        await Assert.ThrowsAsync<UygulamaHatasi>(() => Giris(ortam, "can", "1111"));
    }
}
