/*
 * Checks that settings services persist and read back branch data on a real temporary database:
 * module flags, permission limits, size names and a per-user theme, plus the staff phone list and
 * notifications. Every read and write runs in its own scope, so each assertion sees stored state
 * rather than an object still held in memory.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Bildirimler;

namespace PrileNix.Tests.Servisler;

public sealed class AyarTestleri
{
    [Fact]
    public async Task Modul_yetki_boy_ve_tema_ayarlari_okunur_ve_kaydedilir()
    {
        using var ortam = await Ortam.SubeliKurAsync();
        var sube = ortam.SubeId;

        // A new branch reads back defaults: ModulAyarlari.Varsayilan, YetkiAyarlari(100, 30), no
        // size names and no theme (null).
        Assert.Equal(ModulAyarlari.Varsayilan, await ortam.Calistir<AyarServisi, ModulAyarlari>(s => s.ModulleriGetirAsync(sube)));
        Assert.Equal(new YetkiAyarlari(100, 30), await ortam.Calistir<YetkiAyarServisi, YetkiAyarlari>(s => s.GetirAsync(sube)));
        Assert.Empty(await ortam.Calistir<AyarServisi, IReadOnlyList<string>>(s => s.BoyAdlariAsync(sube)));
        Assert.Null(await ortam.Calistir<AyarServisi, bool?>(s => s.KullaniciTemasiAsync(ortam.PatronId)));

        var moduller = ModulAyarlari.Varsayilan with { MasaliServis = false, Sadakat = true };
        await ortam.Yurut<AyarServisi>(s => s.ModulleriKaydetAsync(sube, moduller));
        await ortam.Yurut<YetkiAyarServisi>(s => s.KaydetAsync(sube, new YetkiAyarlari(12.5m, 10)));
        // Input cleanup is expected as follows: " Küçük" is trimmed, "" is dropped, and "KÜÇÜK "
        // and "ince" are dropped as case-insensitive repeats of earlier names, leaving ["Küçük",
        // "İnce", "Büyük"] with the first spelling kept. Matching "ince" to "İnce" needs Turkish
        // casing of the dotted İ.
        var temiz = await ortam.Calistir<AyarServisi, IReadOnlyList<string>>(s =>
            s.BoyAdlariKaydetAsync(sube, [" Küçük", "İnce", "", "KÜÇÜK ", "ince", "Büyük"]));
        await ortam.Yurut<AyarServisi>(s => s.KullaniciTemasiKaydetAsync(ortam.PatronId, true));

        Assert.Equal(moduller, await ortam.Calistir<AyarServisi, ModulAyarlari>(s => s.ModulleriGetirAsync(sube)));
        Assert.Equal(new YetkiAyarlari(12.5m, 10), await ortam.Calistir<YetkiAyarServisi, YetkiAyarlari>(s => s.GetirAsync(sube)));
        Assert.Equal(["Küçük", "İnce", "Büyük"], temiz);
        // The cleaned list returned by the save is also exactly what is stored.
        Assert.Equal(temiz, await ortam.Calistir<AyarServisi, IReadOnlyList<string>>(s => s.BoyAdlariAsync(sube)));
        Assert.True(await ortam.Calistir<AyarServisi, bool?>(s => s.KullaniciTemasiAsync(ortam.PatronId)));
        // An unknown user id gives null, not a default theme.
        Assert.Null(await ortam.Calistir<AyarServisi, bool?>(s => s.KullaniciTemasiAsync(Guid.NewGuid())));
    }

    [Fact]
    public async Task Personel_numaralari_listelenir_eklenir_silinir()
    {
        using var ortam = await Ortam.KurAsync();
        Task<PersonelNumarasi> Ekle(string ad, string tel) =>
            ortam.Calistir<PersonelNumaralariServisi, PersonelNumarasi>(s => s.EkleAsync(ad, tel));
        Task<IReadOnlyList<PersonelNumarasi>> Liste() =>
            ortam.Calistir<PersonelNumaralariServisi, IReadOnlyList<PersonelNumarasi>>(s => s.ListeAsync());

        Assert.Empty(await Liste());
        // The name is trimmed and the phone number is reduced to digits with a leading 0: "0532
        // 111 22 33" becomes "05321112233".
        Assert.Equal(new PersonelNumarasi("Ali", "05321112233"), await Ekle(" Ali ", "0532 111 22 33"));
        await Ekle("Zeynep", "5449998877");
        // "+90 532 111 2233" reduces to the same 05321112233 as Ali's entry, so duplicates are
        // found by the normalised number, whatever the name.
        var tekrar = await Assert.ThrowsAsync<UygulamaHatasi>(() => Ekle("Ali Bey", "+90 532 111 2233"));
        Assert.Equal("Bu numara zaten listede.", tekrar.Message);

        // Deletion uses the normalised number; Zeynep's "5449998877" was stored as "05449998877".
        await ortam.Yurut<PersonelNumaralariServisi>(s => s.SilAsync("05321112233"));
        Assert.Equal([new PersonelNumarasi("Zeynep", "05449998877")], await Liste());
    }

    [Fact]
    public async Task Bildirimler_listelenir_biri_ve_tumu_okundu_isaretlenir()
    {
        using var ortam = await Ortam.SubeliKurAsync();
        var simdi = DateTimeOffset.Now;
        await ortam.Kaydet(async s =>
        {
            var depo = s.GetRequiredService<IBildirimDeposu>();
            // The timestamps are now plus 3, 2 and 1 minutes, so the insertion order is also
            // latest-first by time.
            foreach (var (baslik, dakika) in new[] { ("Süt azaldı", 3), ("Çay bitti", 2), ("Yeni sipariş", 1) })
                await depo.EkleAsync(Bildirim.Olustur(ortam.SubeId, BildirimTuru.Diger, BildirimOnemi.Uyari, baslik, "", simdi.AddMinutes(dakika)));
        });
        Task<IReadOnlyList<BildirimSatiri>> Sonlar() =>
            ortam.Calistir<BildirimServisi, IReadOnlyList<BildirimSatiri>>(s => s.SonlarAsync(ortam.SubeId));

        var liste = await Sonlar();
        Assert.Equal(["Süt azaldı", "Çay bitti", "Yeni sipariş"], liste.Select(b => b.Baslik));
        Assert.DoesNotContain(liste, b => b.Okundu);

        // Marks only the second row, by its id; the check that follows expects [false, true,
        // false].
        await ortam.Yurut<BildirimServisi>(s => s.OkunduAsync(liste[1].Id));
        Assert.Equal([false, true, false], (await Sonlar()).Select(b => b.Okundu));

        // Marks every remaining notification of the branch as read in one call.
        await ortam.Yurut<BildirimServisi>(s => s.TumunuOkunduAsync(ortam.SubeId));
        Assert.All(await Sonlar(), b => Assert.True(b.Okundu));
    }
}
