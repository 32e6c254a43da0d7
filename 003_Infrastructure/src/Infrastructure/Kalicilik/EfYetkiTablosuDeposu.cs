/*
 * Stores each branch's YetkiTablosu as one JSON value in the Ayarlar set, keyed by branch id.
 * Reading rebuilds the table through YetkiTablosu.Yukle; writing inserts or updates the row
 * without saving it.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Kimlik;
using System.Collections.Generic;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfYetkiTablosuDeposu : IYetkiTablosuDeposu
{
    private readonly CafeDbContext _db;
    public EfYetkiTablosuDeposu(CafeDbContext db) => _db = db;

    /// <summary>
    /// The key is "yetki:" followed by the Guid's default text form, so each branch id maps to its
    /// own key.
    /// </summary>
    private static string Anahtar(Guid subeId) => "yetki:" + subeId;

    public async Task<YetkiTablosu> GetirAsync(Guid subeId, CancellationToken ct = default)
    {
        AyarKaydi? kayit = await _db.Ayarlar.FirstOrDefaultAsync(a => a.Anahtar == Anahtar(subeId), ct);
        // A branch with no stored row falls back to YetkiTablosu.Varsayilan instead of null.
        if (kayit is null) return YetkiTablosu.Varsayilan();
        var ayar = Json.Oku<YetkiAyari>(kayit.Deger);
        return YetkiTablosu.Yukle(
            ayar.Roller.ToDictionary(k => k.Key, k => (IReadOnlyList<Yetki>)k.Value),
            ayar.KasiyerIndirimLimiti, ayar.KasiyerIadeSuresi);
    }

    public async Task KaydetAsync(Guid subeId, YetkiTablosu tablo, CancellationToken ct = default)
    {
        // The role map from Ozet is copied into concrete lists to match the YetkiAyari shape that
        // Json.Yaz serializes.
        var ayar = new YetkiAyari(
            tablo.Ozet().ToDictionary(k => k.Key, k => k.Value.ToList()),
            tablo.KasiyerIndirimLimitiYuzde,
            tablo.KasiyerIadeSuresi);
        string json = Json.Yaz(ayar);

        AyarKaydi? mevcut = await _db.Ayarlar.FirstOrDefaultAsync(a => a.Anahtar == Anahtar(subeId), ct);
        // Inserts the row on the first save and overwrites Deger afterwards; either change waits
        // for SaveChangesAsync.
        if (mevcut is null) _db.Ayarlar.Add(new AyarKaydi { Anahtar = Anahtar(subeId), Deger = json });
        else mevcut.Deger = json;
    }

    /// <summary>
    /// JSON shape of the stored value: per-role permission lists plus KasiyerIndirimLimiti and
    /// KasiyerIadeSuresi.
    /// </summary>
    private sealed record YetkiAyari(
        Dictionary<RolTuru, List<Yetki>> Roller,
        decimal KasiyerIndirimLimiti,
        TimeSpan KasiyerIadeSuresi);
}
