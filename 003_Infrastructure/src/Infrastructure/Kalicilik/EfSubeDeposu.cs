/*
 * Reads the first branch and adds new ones; Add only tracks until the context saves.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Isletme;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfSubeDeposu : ISubeDeposu
{
    private readonly CafeDbContext _db;
    public EfSubeDeposu(CafeDbContext db) => _db = db;

    /// <summary>
    /// Picks the branch with the lowest Ad in the database's sort order, or null when there are no
    /// branches.
    /// </summary>
    public Task<Sube?> IlkAsync(CancellationToken ct = default) =>
        _db.Subeler.OrderBy(s => s.Ad).FirstOrDefaultAsync(ct);

    public async Task EkleAsync(Sube sube, CancellationToken ct = default) =>
        await _db.Subeler.AddAsync(sube, ct);
}
