/*
 * Looks on a remote server for a newer installer, downloads it with SHA-256 verification and
 * starts it silently. DenetleAsync fetches surum.json and rejects any record whose file name or
 * digest does not match fixed patterns. It returns the record only when the record's version is
 * higher than MevcutSurum. IndirAsync takes that record, either reuses an earlier download or
 * fetches the file into a per-user folder, and checks it against the digest before moving it into
 * place. The path it returns is what KurulumuBaslat expects. One shared HttpClient serves every
 * request.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrileNix.Arayuz.Ortak;

/// <summary>Sunucudaki <c>surum.json</c> kaydı: sürüm, kurulum dosyası, SHA-256 özeti, boyut ve notlar.</summary>
public sealed record SurumBilgisi(string Surum, string Dosya, string Sha256, long Boyut, string Notlar);

public static partial class Guncelleme
{
    public const string Adres = "https://indir.example";
    /// <summary>
    /// The ten-minute timeout has to cover the whole installer download, not just the small version
    /// file.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string Klasor = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileNix", "Guncelleme");

    /// <summary>
    /// Only a bare file name with three numeric version parts passes, so b.Dosya cannot bring
    /// directory separators into the paths built from it.
    /// </summary>
    [GeneratedRegex("^GarsaVel-Kurulum-\\d+\\.\\d+\\.\\d+\\.exe$")]
    private static partial System.Text.RegularExpressions.Regex DosyaAdi();

    /// <summary>
    /// Exactly 64 lowercase hex digits, the text length of a SHA-256 digest; callers lowercase the
    /// value before matching.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial System.Text.RegularExpressions.Regex Sha();

    /// <summary>Çalışan sürüm; sunucudaki kayıtla kıyaslanır. Yalnız ana, ara ve yapı numaraları alınır.</summary>
    public static Version MevcutSurum { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version is { } ham
            ? new Version(ham.Major, ham.Minor, Math.Max(ham.Build, 0))
            : new Version(1, 0, 0);

    /// <summary>
    /// Formats the three kept parts, for example 2.4.0; Build is clamped to 0 above because Version
    /// reports an undefined build as -1.
    /// </summary>
    public static string MevcutMetin => $"{MevcutSurum.Major}.{MevcutSurum.Minor}.{MevcutSurum.Build}";

    public static async Task<SurumBilgisi?> DenetleAsync(CancellationToken ct = default)
    {
        try
        {
            // The tick count makes each request URL distinct, so an HTTP cache cannot return a
            // stale surum.json.
            using var yanit = await Http.GetAsync($"{Adres}/surum.json?t={DateTime.UtcNow.Ticks}", ct);
            if (!yanit.IsSuccessStatusCode) return null;
            var metin = await yanit.Content.ReadAsStringAsync(ct);
            var b = JsonSerializer.Deserialize<SurumBilgisi>(metin,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (b == null || !Version.TryParse(b.Surum, out var surum)) return null;
            // Ad ve özet denetlenmeden kabul edilmez.
            if (!DosyaAdi().IsMatch(b.Dosya ?? "") || !Sha().IsMatch((b.Sha256 ?? "").ToLowerInvariant())) return null;
            // Versions compare numerically, so 1.10.0 is newer than 1.9.0. The digest is stored
            // lowercase so that IndirAsync can compare it with OzetAsync's output by plain string
            // equality.
            return surum > MevcutSurum ? b with { Sha256 = b.Sha256.ToLowerInvariant() } : null;
        }
        catch { return null; }
    }

    /// <summary>Kurulum dosyasını indirir, özetini doğrular; eski indirmeleri siler.</summary>
    public static async Task<string> IndirAsync(SurumBilgisi b, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Klasor);
        var hedef = Path.Combine(Klasor, b.Dosya);
        // An earlier complete download whose digest matches is reused without going to the
        // network.
        if (File.Exists(hedef) && await OzetAsync(hedef, ct) == b.Sha256) return hedef;

        // Writing under a temporary name means a partial download never sits at the final path.
        var gecici = hedef + ".indiriliyor";
        using (var yanit = await Http.GetAsync($"{Adres}/{b.Dosya}", HttpCompletionOption.ResponseHeadersRead, ct))
        {
            yanit.EnsureSuccessStatusCode();
            await using var kaynak = await yanit.Content.ReadAsStreamAsync(ct);
            await using var cikis = File.Create(gecici);
            await kaynak.CopyToAsync(cikis, ct);
        }

        // The using block above has already closed the output file, so the hash covers the
        // finished content.
        if (await OzetAsync(gecici, ct) != b.Sha256)
        {
            File.Delete(gecici);
            throw new InvalidOperationException("İndirilen güncelleme doğrulanamadı.");
        }

        // Overwriting is allowed because a stale file with a wrong digest may already be at hedef.
        File.Move(gecici, hedef, true);
        // Other installers matching the pattern are deleted; if a deletion fails, for example
        // because the file is in use, the error is ignored.
        foreach (var eski in Directory.GetFiles(Klasor, "GarsaVel-Kurulum-*.exe"))
            if (!string.Equals(eski, hedef, StringComparison.OrdinalIgnoreCase))
                try { File.Delete(eski); } catch { }
        return hedef;
    }

    private static async Task<string> OzetAsync(string yol, CancellationToken ct)
    {
        await using var s = File.OpenRead(yol);
        var d = await SHA256.HashDataAsync(s, ct);
        return Convert.ToHexString(d).ToLowerInvariant();
    }

    /// <summary>Sessiz kurulumu başlatır; süreci beklemez.</summary>
    public static void KurulumuBaslat(string kurulumDosyasi)
    {
        // UseShellExecute starts the installer through the shell. The method returns as soon as
        // the process has started.
        Process.Start(new ProcessStartInfo(kurulumDosyasi,
            "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /guncelleme=1")
        { UseShellExecute = true });
    }
}
