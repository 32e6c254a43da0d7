/*
 * Reads and adds Musteri rows; additions are only tracked until the context saves.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Sadakat;
using System.Collections.Generic;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfMusteriDeposu : IMusteriDeposu
{
    private readonly CafeDbContext _db;
    public EfMusteriDeposu(CafeDbContext db) => _db = db;

    public Task<Musteri?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Musteriler.FirstOrDefaultAsync(m => m.Id == id, ct);

    /// <summary>
    /// Exact string match on Telefon; with no ordering, which customer comes back is not fixed when
    /// several share a number.
    /// </summary>
    public Task<Musteri?> TelefonlaGetirAsync(string telefon, CancellationToken ct = default) =>
        _db.Musteriler.FirstOrDefaultAsync(m => m.Telefon == telefon, ct);

    /// <summary>
    /// Loads every customer with no filter or paging.
    /// </summary>
    public async Task<IReadOnlyList<Musteri>> TumuAsync(CancellationToken ct = default) =>
        await _db.Musteriler.ToListAsync(ct);

    public async Task EkleAsync(Musteri musteri, CancellationToken ct = default) =>
        await _db.Musteriler.AddAsync(musteri, ct);
}
