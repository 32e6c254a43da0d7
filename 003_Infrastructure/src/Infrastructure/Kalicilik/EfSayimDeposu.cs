/*
 * Adds SayimKaydi rows and lists the newest ones for a branch.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Stok;
using System.Collections.Generic;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfSayimDeposu : ISayimDeposu
{
    private readonly CafeDbContext _db;
    public EfSayimDeposu(CafeDbContext db) => _db = db;

    public async Task EkleAsync(SayimKaydi kayit, CancellationToken ct = default) =>
        await _db.Sayimlar.AddAsync(kayit, ct);

    /// <summary>
    /// All branch rows load, then sort by Zaman in memory; Math.Max makes adet 0 or -2 return one
    /// record, and adet 5 up to five.
    /// </summary>
    public async Task<IReadOnlyList<SayimKaydi>> SonlarAsync(Guid subeId, int adet, CancellationToken ct = default) =>
        (await _db.Sayimlar.Where(x => x.SubeId == subeId).ToListAsync(ct))
            .OrderByDescending(x => x.Zaman).Take(Math.Max(1, adet)).ToList();
}
