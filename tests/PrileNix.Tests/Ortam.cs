/*
 * Wires up the application's and infrastructure's service registrations against a SQLite file in a
 * fresh temporary folder, then prepares that database before a test uses it. Tests start from
 * KurAsync for an empty database, or from SubeliKurAsync, which also seeds one branch and a boss
 * user and keeps their ids in SubeId and PatronId. Each helper resolves its work from a new DI
 * scope, so scoped services and the unit of work carry nothing from one step to the next. Of these
 * helpers, only Kaydet commits the unit of work. Dispose frees the provider and the database file,
 * then removes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Application;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Isletme;
using PrileNix.Domain.Kimlik;
using PrileNix.Infrastructure;

namespace PrileNix.Tests;

/// <summary>
/// Uygulamanın kurduğu kapsayıcı (App.cs gibi) geçici bir veritabanı dosyasıyla;
/// ekranların IIslemci'si gibi her çağrıda yeni bir kapsam açar.
/// </summary>
public sealed class Ortam : IDisposable
{
    /// <summary>
    /// Each instance gets its own temp directory, so tests running side by side never share a
    /// database file.
    /// </summary>
    public string Klasor { get; } = Directory.CreateTempSubdirectory("prilenix-").FullName;
    public string DbYolu => Path.Combine(Klasor, "kafe.db");
    /// <summary>
    /// Stays null until BaslatAsync assigns it, so every helper below needs BaslatAsync to have run
    /// first.
    /// </summary>
    public ServiceProvider Hizmetler { get; private set; } = null!;
    public Guid SubeId { get; private set; }
    public Guid PatronId { get; private set; }

    public static async Task<Ortam> KurAsync(Action<IServiceCollection>? ekle = null)
    {
        var ortam = new Ortam();
        await ortam.BaslatAsync(ekle);
        return ortam;
    }

    public async Task BaslatAsync(Action<IServiceCollection>? ekle = null)
    {
        var servisler = new ServiceCollection();
        servisler.UygulamaEkle().AltyapiEkle(DbYolu);
        // The ekle callback runs after the standard registrations, so it can add test doubles;
        // with Microsoft DI, the last registration for a type is the one that GetRequiredService
        // returns.
        ekle?.Invoke(servisler);
        Hizmetler = servisler.BuildServiceProvider();
        await Hizmetler.VeritabaniniHazirlaAsync();
    }

    /// <summary>Bir şube ve PIN'i 1357 olan patron "ayse" kurar.</summary>
    public static async Task<Ortam> SubeliKurAsync(Action<IServiceCollection>? ekle = null)
    {
        var ortam = await KurAsync(ekle);
        // The branch is added before the user because the user is created with sube.Id; the ids
        // are copied to the instance inside the callback and are usable once the commit succeeds.
        await ortam.Kaydet(async s =>
        {
            var sube = new Sube("Deneme Kafe");
            await s.GetRequiredService<ISubeDeposu>().EkleAsync(sube);
            var patron = Kullanici.Olustur(sube.Id, "Ayşe", "ayse", RolTuru.Yonetici, "1357", s.GetRequiredService<IParolaHasher>());
            patron.PatronYap();
            await s.GetRequiredService<IKullaniciDeposu>().EkleAsync(patron);
            ortam.SubeId = sube.Id;
            ortam.PatronId = patron.Id;
        });
        return ortam;
    }

    /// <summary>Şubeye rolü ve PIN'iyle bir kullanıcı ekler (kullanıcı adı adıdır).</summary>
    public async Task<Guid> KullaniciEkleAsync(string ad, RolTuru rol, string pin)
    {
        // The lambda fills in id, and the value is read only after Kaydet has awaited the commit.
        Guid id = default;
        await Kaydet(async s =>
        {
            var k = Kullanici.Olustur(SubeId, ad, ad, rol, pin, s.GetRequiredService<IParolaHasher>());
            await s.GetRequiredService<IKullaniciDeposu>().EkleAsync(k);
            id = k.Id;
        });
        return id;
    }

    /// <summary>
    /// Returns the service's result from a short-lived scope; nothing is committed here, so a
    /// service called this way has to save its own changes.
    /// </summary>
    public async Task<T> Calistir<TServis, T>(Func<TServis, Task<T>> islem) where TServis : notnull
    {
        using var kapsam = Hizmetler.CreateScope();
        return await islem(kapsam.ServiceProvider.GetRequiredService<TServis>());
    }

    public async Task Yurut<TServis>(Func<TServis, Task> islem) where TServis : notnull
    {
        using var kapsam = Hizmetler.CreateScope();
        await islem(kapsam.ServiceProvider.GetRequiredService<TServis>());
    }

    /// <summary>Depolarla doğrudan veri hazırlar; sonunda iş birimini kaydeder.</summary>
    public async Task Kaydet(Func<IServiceProvider, Task> islem)
    {
        // The commit runs only after islem finishes; if islem throws, KaydetAsync is skipped and
        // nothing staged in this scope is saved.
        using var kapsam = Hizmetler.CreateScope();
        await islem(kapsam.ServiceProvider);
        await kapsam.ServiceProvider.GetRequiredService<IIsBirimi>().KaydetAsync();
    }

    public async Task<T> Oku<T>(Func<IServiceProvider, Task<T>> islem)
    {
        using var kapsam = Hizmetler.CreateScope();
        return await islem(kapsam.ServiceProvider);
    }

    public void Dispose()
    {
        Hizmetler.Dispose();
        // Pooled SQLite connections can keep kafe.db open; clearing the pools lets the folder be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException during cleanup is ignored so that teardown does not fail the test; the
        // folder may then be left behind.
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}
