/*
 * Tests the backup service with a settable clock, so retention, automatic intervals and
 * last-success times can be checked. KurAsync builds a branchless environment, registers the clock
 * as the time provider and saves backup settings that point at a Yedekler folder inside the test
 * folder. A restore chosen through GeriYukleAsync is applied by YedekGeriYukleme.BekleyeniUygula
 * on the next start, after the services are disposed. Rejected settings and failed backups surface
 * as UygulamaHatasi, and failures are kept as the last error in the status.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Isletme;
using PrileNix.Infrastructure;

namespace PrileNix.Tests.Servisler;

public sealed class YedekTestleri
{
    /// <summary>
    /// A clock under test control. Each test moves Simdi forward to simulate time passing, starting
    /// from a fixed morning at UTC+3.
    /// </summary>
    private sealed class ElleSaat : IZamanSaglayici
    {
        public DateTimeOffset Simdi { get; set; } = new(2025, 5, 14, 9, 0, 0, TimeSpan.FromHours(3));
    }

    /// <summary>
    /// The first KaydetAsync argument turns automatic backups on, and sakla is how many backups are
    /// kept.
    /// </summary>
    private static async Task<(Ortam, ElleSaat, string)> KurAsync(int sakla = 14)
    {
        var saat = new ElleSaat();
        var ortam = await Ortam.KurAsync(s => s.AddSingleton<IZamanSaglayici>(saat));
        var klasor = Path.Combine(ortam.Klasor, "Yedekler");
        await ortam.Yurut<YedekServisi>(s => s.KaydetAsync(true, klasor, sakla));
        return (ortam, saat, klasor);
    }

    private static Task<IReadOnlyList<YedekDosyasi>> Liste(Ortam o) => o.Calistir<YedekServisi, IReadOnlyList<YedekDosyasi>>(s => s.ListeAsync());
    private static Task<YedekDurumu> Durum(Ortam o) => o.Calistir<YedekServisi, YedekDurumu>(s => s.DurumAsync());
    private static Task<YedekDosyasi> ElleAl(Ortam o) => o.Calistir<YedekServisi, YedekDosyasi>(s => s.YedekAlAsync("elle"));
    private static Task<bool> Otomatik(Ortam o) => o.Calistir<YedekServisi, bool>(s => s.OtomatikGerekirseAsync());

    [Fact]
    public async Task Elle_yedek_alinir_listelenir_eskiler_silinir()
    {
        var (ortam, saat, klasor) = await KurAsync(sakla: 2);
        using var _ = ortam;
        var dosyalar = new List<YedekDosyasi>();
        // Takes three manual backups five minutes apart. With a retention of two, the oldest is
        // deleted, and the list comes back newest first.
        for (var i = 0; i < 3; i++)
        {
            dosyalar.Add(await ElleAl(ortam));
            saat.Simdi = saat.Simdi.AddMinutes(5);
        }

        var liste = await Liste(ortam);
        Assert.Equal([dosyalar[2].Yol, dosyalar[1].Yol], liste.Select(y => y.Yol));
        Assert.All(liste, y => Assert.Equal(klasor, Path.GetDirectoryName(y.Yol)));
        Assert.EndsWith("KB", liste[0].BoyutMetni);
        Assert.False(File.Exists(dosyalar[0].Yol));
        var durum = await Durum(ortam);
        // The clock moved forward after the last backup, so the last success is five minutes
        // before the current time. An explicit folder means VarsayilanKlasor is false.
        Assert.Equal((klasor, false, saat.Simdi.AddMinutes(-5), null), (durum.EtkinKlasor, durum.VarsayilanKlasor, durum.SonBasari, durum.SonHata));
    }

    [Fact]
    public async Task Yedek_geri_yuklenir_sonraki_acilista_uygulanir()
    {
        var (ortam, saat, klasor) = await KurAsync();
        using var _ = ortam;
        var yedek = await ElleAl(ortam);
        await ortam.Kaydet(s => s.GetRequiredService<ISubeDeposu>().EkleAsync(new Sube("Sonradan Kafe")));
        // A text file named like a backup is rejected on restore and leaves nothing pending, so
        // BekleyeniUygula returns false.
        var bozuk = Path.Combine(klasor, "yedek-20250513-080000-elle.db");
        await File.WriteAllTextAsync(bozuk, "bu bir veritabanı değil");

        var hata = await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Yurut<YedekServisi>(s => s.GeriYukleAsync(bozuk)));
        Assert.StartsWith("Bu yedek geri yüklenemez", hata.Message);
        Assert.False(YedekGeriYukleme.BekleyeniUygula(ortam.DbYolu));

        // Moving the clock one minute gives the safety backup taken by the restore a later time
        // than the chosen backup, so it comes first in the list.
        saat.Simdi = saat.Simdi.AddMinutes(1);
        await ortam.Yurut<YedekServisi>(s => s.GeriYukleAsync(yedek.Yol));
        var liste = await Liste(ortam);
        Assert.Contains("geriyukleme-oncesi", liste[0].Yol); // şimdiki hâlin güvenlik yedeği
        Assert.Contains(yedek.Yol, liste.Select(y => y.Yol));

        // Program yeniden açılır: App.cs gibi önce bekleyen geri yükleme, sonra kapsayıcı.
        ortam.Hizmetler.Dispose();
        // Disposing the services and clearing SQLite's connection pools closes pooled connections
        // to the database file. Only then is the pending restore applied, which is expected to
        // return true.
        SqliteConnection.ClearAllPools();
        Assert.True(YedekGeriYukleme.BekleyeniUygula(ortam.DbYolu));
        await ortam.BaslatAsync(s => s.AddSingleton<IZamanSaglayici>(saat));
        // The backup was taken before the branch was added above, so no branch exists after
        // restarting.
        Assert.Null(await ortam.Oku(s => s.GetRequiredService<ISubeDeposu>().IlkAsync()));
    }

    [Fact]
    public async Task Otomatik_yedek_acik_ve_zamani_geldiyse_alinir_gun_sonu_yedegi_alinir()
    {
        var (ortam, saat, klasor) = await KurAsync();
        using var _ = ortam;

        // The first check finds no earlier automatic backup and takes one. Twenty-three hours
        // later a backup is not yet due; at twenty-four hours it is. The day-end backup right
        // after makes three files.
        Assert.True(await Otomatik(ortam));
        saat.Simdi = saat.Simdi.AddHours(23);
        Assert.False(await Otomatik(ortam));
        saat.Simdi = saat.Simdi.AddHours(1);
        Assert.True(await Otomatik(ortam));
        Assert.True(await ortam.Calistir<YedekServisi, bool>(s => s.GunSonuYedegiAsync()));
        Assert.Equal(3, (await Liste(ortam)).Count);

        // With automatic backups turned off, neither the interval check nor the day-end backup
        // takes one, even two days later.
        await ortam.Yurut<YedekServisi>(s => s.KaydetAsync(false, klasor, 14));
        saat.Simdi = saat.Simdi.AddDays(2);
        Assert.False(await Otomatik(ortam));
        Assert.False(await ortam.Calistir<YedekServisi, bool>(s => s.GunSonuYedegiAsync()));
        Assert.Equal(3, (await Liste(ortam)).Count);
    }

    [Fact]
    public async Task Ayar_kurallari_ve_yedek_alinamazsa_son_hata_gosterilir()
    {
        var (ortam, saat, klasor) = await KurAsync();
        using var _ = ortam;
        async Task<string> Hata(Func<YedekServisi, Task> islem) =>
            (await Assert.ThrowsAsync<UygulamaHatasi>(() => ortam.Yurut(islem))).Message;

        // The settings reject a retention of zero and a relative folder path.
        Assert.Equal("En az bir yedek saklanmalı.", await Hata(s => s.KaydetAsync(true, klasor, 0)));
        Assert.Equal("Yedek klasörü için tam bir yol seçin.", await Hata(s => s.KaydetAsync(true, "Yedekler", 14)));
        var alinan = await ElleAl(ortam);

        // Klasörün yerinde bir dosya var: yedek alınamaz, son başarılı yedek korunur.
        var engel = Path.Combine(ortam.Klasor, "engel");
        await File.WriteAllTextAsync(engel, "");
        // The folder path points at an existing file, so the backup a day later fails. The failure
        // message is stored as SonHata, while SonBasari keeps the time of the manual backup a day
        // earlier. The list, read from the blocked folder, is empty.
        await ortam.Yurut<YedekServisi>(s => s.KaydetAsync(true, engel, 14));
        saat.Simdi = saat.Simdi.AddDays(1);
        var mesaj = await Hata(s => s.OtomatikGerekirseAsync());

        var durum = await Durum(ortam);
        Assert.StartsWith("Yedek alınamadı", mesaj);
        Assert.Equal((mesaj, saat.Simdi.AddDays(-1)), (durum.SonHata, durum.SonBasari));
        Assert.Empty(await Liste(ortam));

        // Varsayılan klasöre dönülünce yedek yine alınır ve hata silinir.
        await ortam.Yurut<YedekServisi>(s => s.KaydetAsync(true, "", 14));
        await ElleAl(ortam);
        durum = await Durum(ortam);
        Assert.Equal((true, Path.Combine(ortam.Klasor, "Yedekler"), null), (durum.VarsayilanKlasor, durum.EtkinKlasor, durum.SonHata));
    }
}
