/*
 * Backs up, verifies and stages a restore of the SQLite database at the path given to the
 * constructor. YedekAlAsync copies the database with SQLite's online backup into a ".yeni" file
 * beside the target, checks it with Denetle, then moves it over the target, so a failed run leaves
 * any earlier backup in place. DogrulaAsync exposes the same check, which requires integrity_check
 * to return "ok" and all three expected tables to exist. GeriYuklemeyiHazirla only copies a chosen
 * backup to the pending path from YedekGeriYukleme.BekleyenYol and leaves the live database file
 * as it is.
 */
using Microsoft.Data.Sqlite;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;

namespace PrileNix.Infrastructure;

/// <summary>
/// SQLite veritabanının yedeğini alır, yedeği doğrular ve geri yüklemeyi hazırlar.
/// Bağlantılar havuzsuz (Pooling=false) açılır; iş bitince dosya serbest kalır.
/// </summary>
public sealed class SqliteYedekMotoru : IYedekMotoru
{
    private readonly string _veritabaniYolu;

    public SqliteYedekMotoru(string veritabaniYolu)
    {
        _veritabaniYolu = veritabaniYolu;
    }

    /// <summary>
    /// A "Yedekler" folder next to the database file; a relative database path is resolved against
    /// the current directory.
    /// </summary>
    public string VarsayilanKlasor
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_veritabaniYolu))!, "Yedekler");

    private static string Baglanti(string dosya, SqliteOpenMode mod)
        => new SqliteConnectionStringBuilder
        {
            DataSource = dosya,
            Mode = mod,
            Pooling = false
        }.ToString();

    public Task YedekAlAsync(string hedefDosya, CancellationToken ct = default)
        => Task.Run(() =>
        {
            // The temporary file sits beside the target, so the final move stays in the same
            // folder.
            var gecici = hedefDosya + ".yeni";
            try
            {
                // A leftover from an earlier failed run is removed so the backup writes into a
                // fresh file.
                if (File.Exists(gecici))
                    File.Delete(gecici);

                using (var kaynak = new SqliteConnection(Baglanti(_veritabaniYolu, SqliteOpenMode.ReadOnly)))
                using (var hedef = new SqliteConnection(Baglanti(gecici, SqliteOpenMode.ReadWriteCreate)))
                {
                    kaynak.Open();
                    hedef.Open();
                    // The online backup copies a consistent snapshot even while the source is
                    // open.
                    kaynak.BackupDatabase(hedef);
                }

                // Both connections are already disposed here, and with pooling off the temporary
                // file is no longer held when it is checked and moved.
                var sorun = Denetle(gecici);
                if (sorun is not null)
                    throw new UygulamaHatasi("Yedek doğrulanamadı: " + sorun);

                // An existing backup is replaced only after the new copy has passed verification.
                File.Move(gecici, hedefDosya, overwrite: true);
            }
            catch (SqliteException ex)
            {
                throw new UygulamaHatasi("Yedek alınamadı: " + ex.Message);
            }
            finally
            {
                // After a successful move nothing remains. After a failure the partial file is
                // removed, and a locked file is simply left in place.
                try { if (File.Exists(gecici)) File.Delete(gecici); }
                catch (IOException) { /* bir sonraki alımda denenir */ }
            }
        }, ct);

    public Task<string?> DogrulaAsync(string dosya, CancellationToken ct = default)
        => Task.Run(() => Denetle(dosya), ct);

    /// <summary>null = geçerli; aksi hâlde kullanıcıya gösterilecek kısa sebep.</summary>
    private static string? Denetle(string dosya)
    {
        try
        {
            if (!File.Exists(dosya))
                return "Dosya bulunamadı.";

            using var kaynak = new SqliteConnection(Baglanti(dosya, SqliteOpenMode.ReadOnly));
            kaynak.Open();
            using var cmd = kaynak.CreateCommand();

            cmd.CommandText = "PRAGMA integrity_check";
            // integrity_check returns the single row "ok" when healthy, otherwise a description of
            // the first problem.
            if (!string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase))
                return "Dosya bozuk.";

            cmd.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' " +
                "AND name IN ('Kullanicilar', 'Siparisler', 'Ayarlar')";
            // The table names in this query must match BeklenenTablolar, since only its length is
            // compared. For example, a file with only Ayarlar counts 1, not 3, and is rejected.
            return Convert.ToInt32(cmd.ExecuteScalar()) == BeklenenTablolar.Length
                ? null
                : "Bu dosya bir Kanso POS yedeği değil.";
        }
        catch (SqliteException)
        {
            return "Dosya okunamadı ya da bir veritabanı değil.";
        }
    }

    public void GeriYuklemeyiHazirla(string yedekDosya)
    {
        var hedef = YedekGeriYukleme.BekleyenYol(_veritabaniYolu);
        var kopya = hedef + ".kopya";
        try
        {
            // Önce yanına kopyalanır, sonra yerine taşınır; bekleyen yolda yarım dosya kalmaz.
            File.Copy(yedekDosya, kopya, overwrite: true);
            File.Move(kopya, hedef, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UygulamaHatasi("Geri yükleme hazırlanamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the length of this array is read, as the expected count in Denetle.
    /// </summary>
    private static readonly string[] BeklenenTablolar = ["Kullanicilar", "Siparisler", "Ayarlar"];
}
