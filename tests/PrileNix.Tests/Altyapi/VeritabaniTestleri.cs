using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Infrastructure;
using PrileNix.Infrastructure.Kalicilik;

namespace PrileNix.Tests.Altyapi;

public sealed class VeritabaniTestleri
{
    [Fact]
    public async Task Veritabani_dosyasi_tablolariyla_olusur_ve_sema_tekrar_uygulanabilir()
    {
        using var ortam = await Ortam.KurAsync();

        Assert.True(File.Exists(ortam.DbYolu));
        await using (var baglanti = new SqliteConnection($"Data Source={ortam.DbYolu}"))
        {
            await baglanti.OpenAsync();
            var komut = baglanti.CreateCommand();
            komut.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            var tablolar = new List<string>();
            await using (var okuyucu = await komut.ExecuteReaderAsync())
                while (await okuyucu.ReadAsync()) tablolar.Add(okuyucu.GetString(0));
            Assert.Contains("Siparisler", tablolar);
            Assert.Contains("Ayarlar", tablolar);
        }

        // Var olan dosyada hazırlık ikinci kez zararsızca çalışır.
        await ortam.Hizmetler.VeritabaniniHazirlaAsync();
        await ortam.Oku(async s =>
        {
            await SemaGuncelleyici.UygulaAsync(s.GetRequiredService<CafeDbContext>());
            return 0;
        });
    }

    [Fact]
    public async Task Sube_ve_kullanici_kaydedilip_yeni_kapsamda_okunur()
    {
        using var ortam = await Ortam.SubeliKurAsync();

        var (sube, kullanici) = await ortam.Oku(async s => (
            await s.GetRequiredService<ISubeDeposu>().IlkAsync(),
            await s.GetRequiredService<IKullaniciDeposu>().KullaniciAdiylaGetirAsync(ortam.SubeId, "ayse")));

        Assert.Equal("Deneme Kafe", sube?.Ad);
        Assert.Equal(ortam.PatronId, kullanici?.Id);
        Assert.True(kullanici!.Patron);
    }
}
