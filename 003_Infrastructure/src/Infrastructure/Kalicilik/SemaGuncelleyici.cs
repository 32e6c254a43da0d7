using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace PrileNix.Infrastructure.Kalicilik;

/// <summary>
/// EF şemasını günceller.
/// </summary>
public static class SemaGuncelleyici
{
    private const string VaryantIsareti = "sema:varyant-v1";

    /// <summary>
    /// Eksik tabloları ve kolonları ekler.
    /// </summary>
    public static async Task UygulaAsync(CafeDbContext db)
    {
        // Tables must exist before columns are checked: a freshly created table already has every
        // column, so the later ALTER steps find the columns and skip them.
        await EksikTablolariOlusturAsync(db);
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.Boy), "Fiyat", "TEXT NOT NULL DEFAULT '0'");
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.Boy), "SecenekId", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Kimlik.Kullanici), "Patron", "INTEGER NOT NULL DEFAULT 0");
        await KolonYoksaEkleAsync(db, typeof(Domain.Kimlik.Kullanici), "YetkiListesi", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.Urun), "EkstraListesi", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.Urun), "FotografYolu", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.ReceteKalemi), "BoyId", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.ReceteKalemi), "SecenekId", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Katalog.Kategori), "Aktif", "INTEGER NOT NULL DEFAULT 1");
        await KolonYoksaEkleAsync(db, typeof(Domain.Stok.StokKalemi), "KategoriId", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Sadakat.Musteri), "KvkkOnayZamani", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Sadakat.Musteri), "KvkkKaynak", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Online.OnlineSiparis), "KuryeId", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Online.OnlineSiparis), "KuryeAdi", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Online.OnlineSiparis), "YolaCikisZamani", "TEXT NULL");
        await KolonYoksaEkleAsync(db, typeof(Domain.Online.OnlineSiparis), "TeslimZamani", "TEXT NULL");
        // Eski veritabanındaki siparişler yazdırılmış ve iptalleri görülmüş sayılır.
        await KolonYoksaEkleAsync(db, typeof(Domain.Online.OnlineSiparis), "Yazdirildi", "INTEGER NOT NULL DEFAULT 1");
        await KolonYoksaEkleAsync(db, typeof(Domain.Online.OnlineSiparis), "IptalGoruldu", "INTEGER NOT NULL DEFAULT 1");

        // The marker row means the conversion has already run; the column steps above run every
        // time because each one checks first.
        if (await db.Ayarlar.FindAsync(VaryantIsareti) is not null)
            return;

        await EskiBoyVerisiniCevirAsync(db);
        db.Ayarlar.Add(new AyarKaydi { Anahtar = VaryantIsareti, Deger = "1" });
        await db.SaveChangesAsync();
    }

    private static async Task EksikTablolariOlusturAsync(CafeDbContext db)
    {
        var baglanti = db.Database.GetDbConnection();
        if (baglanti.State != System.Data.ConnectionState.Open)
            await baglanti.OpenAsync();

        var mevcut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var komut = baglanti.CreateCommand())
        {
            komut.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            await using var okuyucu = await komut.ExecuteReaderAsync();
            while (await okuyucu.ReadAsync())
                mevcut.Add(okuyucu.GetString(0));
        }

        var olusanlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splits the generated create script into single statements at a semicolon followed by a
        // line break, so a CREATE TABLE and the CREATE INDEX after it become two statements.
        var deyimler = Regex.Split(db.Database.GenerateCreateScript(), @";\s*[\r\n]+");
        foreach (var deyim in deyimler)
        {
            var sql = deyim.Trim();
            if (sql.Length == 0)
                continue;

            var tablo = Regex.Match(sql, @"^CREATE TABLE ""(?<t>[^""]+)""");
            if (tablo.Success)
            {
                var ad = tablo.Groups["t"].Value;
                if (mevcut.Contains(ad))
                    continue;
                // Tables created in this pass are remembered so that index statements run only for
                // them; indexes of tables that already existed are not created a second time.
                olusanlar.Add(ad);
            }
            else
            {
                var indeks = Regex.Match(sql, @"^CREATE (UNIQUE )?INDEX ""[^""]+"" ON ""(?<t>[^""]+)""");
                if (!indeks.Success || !olusanlar.Contains(indeks.Groups["t"].Value))
                    continue;
            }

            await using var komut2 = baglanti.CreateCommand();
            komut2.CommandText = sql;
            await komut2.ExecuteNonQueryAsync();
        }
    }

    private static async Task KolonYoksaEkleAsync(
        CafeDbContext db, Type varlik, string ozellik, string sqlTanimi)
    {
        var tip = db.Model.FindEntityType(varlik)
            ?? throw new InvalidOperationException($"{varlik.Name} modelde yok.");
        var tablo = tip.GetTableName()!;
        // The lookup uses the column name mapped for this table, which may differ from the
        // property name.
        var kolon = tip.FindProperty(ozellik)!.GetColumnName(
            StoreObjectIdentifier.Table(tablo, tip.GetSchema()));

        var baglanti = db.Database.GetDbConnection();
        if (baglanti.State != System.Data.ConnectionState.Open)
            await baglanti.OpenAsync();

        await using var komut = baglanti.CreateCommand();
        komut.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@tablo) WHERE name = @kolon";
        var tabloParametresi = komut.CreateParameter();
        tabloParametresi.ParameterName = "@tablo";
        tabloParametresi.Value = tablo;
        komut.Parameters.Add(tabloParametresi);
        var kolonParametresi = komut.CreateParameter();
        kolonParametresi.ParameterName = "@kolon";
        kolonParametresi.Value = (object?)kolon ?? DBNull.Value;
        komut.Parameters.Add(kolonParametresi);
        var mevcut = Convert.ToInt32(await komut.ExecuteScalarAsync());
        if (mevcut > 0)
            return;

        // SQLite adds one column per ALTER TABLE ADD COLUMN; the definition gives the type, and
        // its default is the value that existing rows receive.
        await db.Database.ExecuteSqlRawAsync(
            $"ALTER TABLE \"{tablo}\" ADD COLUMN \"{kolon}\" {sqlTanimi}");
    }

    private static async Task EskiBoyVerisiniCevirAsync(CafeDbContext db)
    {
        // Loads every product with its recipe and sizes, then filters in memory to products with
        // at least one size.
        var urunler = (await db.Urunler
            .Include(u => u.Recete)
            .Include(u => u.Boylar)
            .ToListAsync())
            .Where(u => u.Boylar.Count > 0);

        foreach (var urun in urunler)
        {
            foreach (var boy in urun.Boylar)
            {
                // FiyatFarki and Carpan are read by name through the change tracker. The new Fiyat
                // is the product price plus the size's difference, e.g. 50 + 10 = 60.
                var fark = db.Entry(boy).Property<Domain.Ortak.Para>("FiyatFarki").CurrentValue;
                db.Entry(boy).Property("Fiyat").CurrentValue = urun.Fiyat + fark;
            }

            // ToList copies the size-independent lines first, because the loop adds and removes
            // recipe lines while it runs.
            foreach (var kalem in urun.Recete.Where(r => r.BoyId is null).ToList())
            {
                // Lines that do not scale with size stay as a single shared line.
                if (!db.Entry(kalem).Property<bool>("BoyaGoreOlceklenir").CurrentValue)
                    continue;

                foreach (var boy in urun.Boylar)
                {
                    var carpan = db.Entry(boy).Property<decimal>("Carpan").CurrentValue;
                    // A zero or negative multiplier is treated as 1, so the line keeps its
                    // original amount.
                    if (carpan <= 0) carpan = 1;
                    // Each size gets its own line, with the amount scaled and rounded to three
                    // decimals, e.g. 0.25 with multiplier 1.5 gives 0.375.
                    urun.ReceteKalemiEkle(new Domain.Katalog.ReceteKalemi(
                        kalem.HammaddeId,
                        Math.Round(kalem.Miktar * carpan, 3),
                        kalem.Birim, boy.Id,
                        alternatifler: kalem.Alternatifler));
                }
                // The original line is removed from the product and marked deleted, so the
                // SaveChangesAsync call in UygulaAsync deletes its row.
                urun.ReceteKalemiKaldir(kalem);
                db.Remove(kalem);
            }
        }
    }
}
