/*
 * Registers the data-access layer and outside-service clients in dependency injection, and
 * prepares the database at startup. The path-based overload adds a backup engine, then hands off
 * to the options-based overload. That overload registers the EF Core context, singleton clients
 * and helpers, and scoped repositories plus the unit of work, so one scope shares one context
 * lifetime. VeritabaniniHazirlaAsync runs once the container is built: it opens its own scope,
 * creates the tables, then applies schema updates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Application.Servisler;
using PrileNix.Domain.Kimlik;
using PrileNix.Infrastructure.Guvenlik;
using PrileNix.Infrastructure.Kalicilik;

namespace PrileNix.Infrastructure;

public static class AltyapiServisleri
{
    public static IServiceCollection AltyapiEkle(this IServiceCollection servisler, string veritabaniYolu)
    {
        // Yedek motoru yalnızca dosya tabanlı veritabanında kaydediliyor.
        servisler.AddSingleton<IYedekMotoru>(new SqliteYedekMotoru(veritabaniYolu));
        // Delegating keeps a single list of registrations for both overloads; the path is placed
        // into the connection string as-is.
        return servisler.AltyapiEkle(o => o.UseSqlite($"Data Source={veritabaniYolu}"));
    }

    /// <summary>Veritabanı seçeneklerini dışarıdan alır; yedek motoru kaydetmez.</summary>
    public static IServiceCollection AltyapiEkle(this IServiceCollection servisler, Action<DbContextOptionsBuilder> yapilandir)
    {
        // AddDbContext registers the context as scoped by default, which the repositories below
        // match.
        servisler.AddDbContext<CafeDbContext>(yapilandir);
        servisler.AddSingleton<IZamanSaglayici, SistemZamani>();
        servisler.AddSingleton<IParolaHasher, ParolaHasher>();
        servisler.AddSingleton<IPosIstemcisi, PavoHttpIstemcisi>();
        servisler.AddSingleton<IBulutIstemcisi, BulutHttpIstemcisi>();
        servisler.AddSingleton<IPanelIstemcisi, PanelHttpIstemcisi>();
        // Both IOnlinePlatformIstemcisi registrations are kept: resolving IEnumerable yields both
        // in registration order, while resolving the single interface yields only the last one.
        servisler.AddSingleton<IOnlinePlatformIstemcisi, TrendyolYemekIstemcisi>();
        servisler.AddSingleton<IOnlinePlatformIstemcisi, MigrosYemekIstemcisi>();

        // Same scoped lifetime as the context, so everything resolved within one scope gets the
        // same CafeDbContext instance.
        servisler.AddScoped<IIsBirimi, EfIsBirimi>();
        servisler.AddScoped<ISiparisDeposu, EfSiparisDeposu>();
        servisler.AddScoped<IVardiyaDeposu, EfVardiyaDeposu>();
        servisler.AddScoped<IStokDeposu, EfStokDeposu>();
        servisler.AddScoped<IUrunDeposu, EfUrunDeposu>();
        servisler.AddScoped<IEkstraDeposu, EfEkstraDeposu>();
        servisler.AddScoped<IKullaniciDeposu, EfKullaniciDeposu>();
        servisler.AddScoped<IIadeDeposu, EfIadeDeposu>();
        servisler.AddScoped<IFaturaDeposu, EfFaturaDeposu>();
        servisler.AddScoped<IMasaDeposu, EfMasaDeposu>();
        servisler.AddScoped<ISalonDeposu, EfSalonDeposu>();
        servisler.AddScoped<IAyarDeposu, EfAyarDeposu>();
        servisler.AddScoped<ISubeDeposu, EfSubeDeposu>();
        servisler.AddScoped<IKategoriDeposu, EfKategoriDeposu>();
        servisler.AddScoped<IHammaddeKategoriDeposu, EfHammaddeKategoriDeposu>();
        servisler.AddScoped<IBildirimDeposu, EfBildirimDeposu>();
        servisler.AddScoped<IZaiyatDeposu, EfZaiyatDeposu>();
        servisler.AddScoped<ISayimDeposu, EfSayimDeposu>();
        servisler.AddScoped<IMusteriDeposu, EfMusteriDeposu>();
        servisler.AddScoped<IOnlineSiparisDeposu, EfOnlineSiparisDeposu>();
        servisler.AddScoped<IKuryeDeposu, EfKuryeDeposu>();
        servisler.AddScoped<ISadakatHesabiDeposu, EfSadakatHesabiDeposu>();
        servisler.AddScoped<IYetkiTablosuDeposu, EfYetkiTablosuDeposu>();

        return servisler;
    }

    public static async Task VeritabaniniHazirlaAsync(this IServiceProvider saglayici)
    {
        // The context is scoped, so it must come from a scope rather than the root provider; the
        // scope and context are disposed when this method returns.
        using var kapsam = saglayici.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<CafeDbContext>();
        // Önce EnsureCreated ile tablolar oluşturuluyor, ardından şema güncellemeleri uygulanıyor.
        await db.Database.EnsureCreatedAsync();
        // EnsureCreated makes no changes when the database already exists, so existing databases
        // receive schema changes only through this step.
        await SemaGuncelleyici.UygulaAsync(db);
    }
}
