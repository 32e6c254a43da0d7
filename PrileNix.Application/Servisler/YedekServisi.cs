/*
 * Database backups. Settings and the last result are kept in the settings store. Files are named
 * yedek-timestamp-reason.db and stored in the configured folder or the engine's default folder.
 * Every backup goes through AlAsync, which writes the file via IYedekMotoru, deletes files beyond
 * the keep count and records success or failure. A restore validates the file, takes a safety
 * backup, then asks the engine to prepare the restore.
 */
using System.Globalization;
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Klasor boşsa yedek motorunun varsayılan klasörü kullanılır; Sakla, tutulacak yedek sayısıdır.</summary>
public sealed record YedekAyari(bool Aktif, string Klasor, int Sakla);

public sealed record YedekDurumu(YedekAyari Ayar, string EtkinKlasor, bool VarsayilanKlasor, DateTimeOffset? SonBasari, string? SonHata);

public sealed record YedekDosyasi(string Yol, string BoyutMetni);

/// <summary>
/// Veritabanı yedekleri: elle, otomatik (günde bir) ve gün sonu yedeği, eskilerin silinmesi ve geri yükleme.
/// Geri yükleme yalnızca hazırlanır; program bir sonraki açılışında uygular.
/// </summary>
public sealed class YedekServisi
{
    private const string AyarAnahtari = "yedek";
    private const string DurumAnahtari = "yedek:durum";
    private const string DosyaOneki = "yedek-";
    /// <summary>
    /// Minimum gap between automatic backups.
    /// </summary>
    private static readonly TimeSpan OtomatikAralik = TimeSpan.FromDays(1);

    private readonly IYedekMotoru _motor;
    private readonly IAyarDeposu _ayarlar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public YedekServisi(IYedekMotoru motor, IAyarDeposu ayarlar, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _motor = motor;
        _ayarlar = ayarlar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    public async Task<YedekDurumu> DurumAsync()
    {
        var ayar = await AyarAsync();
        var durum = await SonDurumAsync();
        // An empty folder setting means the engine's default folder, which the third value
        // reports.
        return new(ayar, Klasor(ayar), ayar.Klasor.Length == 0, durum.SonBasari, durum.SonHata);
    }

    /// <summary>Etkin klasördeki yedekler, en yenisi başta.</summary>
    public async Task<IReadOnlyList<YedekDosyasi>> ListeAsync()
        => [.. Dosyalar(Klasor(await AyarAsync())).Select(d => new YedekDosyasi(d.FullName, BoyutMetni(d.Length)))];

    public async Task KaydetAsync(bool aktif, string klasor, int sakla)
    {
        klasor = klasor.Trim();
        // The keep count must be at least one. The trimmed folder must be empty (default) or a
        // fully qualified path.
        if (sakla < 1) throw new UygulamaHatasi("En az bir yedek saklanmalı.");
        if (klasor.Length > 0 && !Path.IsPathFullyQualified(klasor))
            throw new UygulamaHatasi("Yedek klasörü için tam bir yol seçin.");
        await _ayarlar.YazAsync(AyarAnahtari, new YedekAyari(aktif, klasor, sakla));
        await _isBirimi.KaydetAsync();
    }

    public Task<YedekDosyasi> YedekAlAsync(string neden) => AlAsync(neden, null);

    /// <summary>Otomatik yedek açıksa ve son başarılı yedekten bu yana bir gün geçtiyse alır.</summary>
    public async Task<bool> OtomatikGerekirseAsync()
    {
        if (!(await AyarAsync()).Aktif) return false;
        var son = (await SonDurumAsync()).SonBasari;
        // With no recorded success a backup is taken at once. Otherwise a full day must have
        // passed: a success at 09:00 means no automatic backup until 09:00 the next day.
        if (son is not null && _zaman.Simdi - son < OtomatikAralik) return false;
        await AlAsync("otomatik", null);
        return true;
    }

    public async Task<bool> GunSonuYedegiAsync()
    {
        if (!(await AyarAsync()).Aktif) return false;
        await AlAsync("gunsonu", null);
        return true;
    }

    /// <summary>Yedeği doğrular, şimdiki hâlin yedeğini alır ve geri yüklemeyi sonraki açılışa hazırlar.</summary>
    public async Task GeriYukleAsync(string yol)
    {
        var sorun = await _motor.DogrulaAsync(yol);
        if (sorun is not null) throw new UygulamaHatasi("Bu yedek geri yüklenemez: " + sorun);
        // The safety backup protects the file being restored from pruning, in case it sits among
        // the older backups in the same folder.
        await AlAsync("geriyukleme-oncesi", yol);
        _motor.GeriYuklemeyiHazirla(yol);
    }

    // koru: eski yedekler silinirken dokunulmayacak dosya (geri yüklenecek olan).
    private async Task<YedekDosyasi> AlAsync(string neden, string? koru)
    {
        var ayar = await AyarAsync();
        var klasor = Klasor(ayar);
        var simdi = _zaman.Simdi;
        // The invariant-culture yyyyMMdd-HHmmss timestamp makes ordinal name order match time
        // order, which Dosyalar relies on for newest first.
        var yol = Path.Combine(klasor, $"{DosyaOneki}{simdi.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{neden}.db");
        try
        {
            Directory.CreateDirectory(klasor);
            await _motor.YedekAlAsync(yol);
        }
        catch (Exception ex) when (ex is UygulamaHatasi or IOException or UnauthorizedAccessException)
        {
            var mesaj = ex is UygulamaHatasi ? ex.Message : "Yedek alınamadı: " + ex.Message;
            await DurumYazAsync((await SonDurumAsync()) with { SonHata = mesaj });
            throw new UygulamaHatasi(mesaj);
        }

        // The new file is already in the listing, so Skip(Sakla) keeps the newest Sakla files
        // including it. With Sakla 14 and 15 files, the oldest is deleted. A file that cannot be
        // deleted stays for a later run.
        foreach (var eski in Dosyalar(klasor).Skip(ayar.Sakla).Where(d => d.FullName != koru))
        {
            try { eski.Delete(); }
            catch (IOException) { /* bir sonraki yedekte yeniden denenir */ }
        }
        // A success records the time and clears the previous error.
        await DurumYazAsync(new(simdi, null));
        return new YedekDosyasi(yol, BoyutMetni(new FileInfo(yol).Length));
    }

    private static IEnumerable<FileInfo> Dosyalar(string klasor)
        => Directory.Exists(klasor)
            ? new DirectoryInfo(klasor).GetFiles(DosyaOneki + "*.db").OrderByDescending(d => d.Name, StringComparer.Ordinal)
            : [];

    private static string BoyutMetni(long bayt)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Sizes under 1 MB are shown as whole KB with a minimum of 1, so 500 bytes gives "1 KB".
        // Larger sizes use one decimal in tr-TR, so 3,000,000 bytes gives "2,9 MB".
        return bayt < 1024 * 1024
            ? Math.Max(1, bayt / 1024).ToString(tr) + " KB"
            : (bayt / (1024m * 1024m)).ToString("0.0", tr) + " MB";
    }

    private string Klasor(YedekAyari ayar) => ayar.Klasor.Length > 0 ? ayar.Klasor : _motor.VarsayilanKlasor;

    /// <summary>
    /// Fallback settings are automatic backups on, the engine's folder and 14 files kept.
    /// </summary>
    private Task<YedekAyari> AyarAsync() => _ayarlar.OkuAsync(AyarAnahtari, new YedekAyari(true, "", 14));

    private Task<SonYedek> SonDurumAsync() => _ayarlar.OkuAsync(DurumAnahtari, new SonYedek(null, null));

    private async Task DurumYazAsync(SonYedek durum)
    {
        await _ayarlar.YazAsync(DurumAnahtari, durum);
        await _isBirimi.KaydetAsync();
    }

    private sealed record SonYedek(DateTimeOffset? SonBasari, string? SonHata);
}
