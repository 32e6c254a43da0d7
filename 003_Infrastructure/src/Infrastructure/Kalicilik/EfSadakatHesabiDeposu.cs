/*
 * Reads and adds SadakatHesabi rows, finding an account by customer id.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Sadakat;
using System.Collections.Generic;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfSadakatHesabiDeposu : ISadakatHesabiDeposu
{
    private readonly CafeDbContext _db;
    public EfSadakatHesabiDeposu(CafeDbContext db) => _db = db;

    /// <summary>
    /// Local is searched first so an account added in this context but not yet saved is found; only
    /// when none is tracked does it query the database, which cannot see unsaved rows.
    /// </summary>
    public async Task<SadakatHesabi?> MusteriIdyleGetirAsync(Guid musteriId, CancellationToken ct = default) =>
        _db.SadakatHesaplari.Local.FirstOrDefault(h => h.MusteriId == musteriId)
        ?? await _db.SadakatHesaplari.FirstOrDefaultAsync(h => h.MusteriId == musteriId, ct);

    public async Task<IReadOnlyList<SadakatHesabi>> TumuAsync(CancellationToken ct = default) =>
        await _db.SadakatHesaplari.ToListAsync(ct);

    public async Task EkleAsync(SadakatHesabi hesap, CancellationToken ct = default) =>
        await _db.SadakatHesaplari.AddAsync(hesap, ct);
}
