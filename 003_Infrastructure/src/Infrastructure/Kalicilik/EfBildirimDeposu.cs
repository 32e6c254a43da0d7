/*
 * Keeps Bildirim rows in the Bildirimler set; EkleAsync only starts tracking a new row, which is
 * written when SaveChangesAsync later runs on the context.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Bildirimler;
using System.Collections.Generic;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfBildirimDeposu : IBildirimDeposu
{
    private readonly CafeDbContext _db;
    public EfBildirimDeposu(CafeDbContext db) => _db = db;

    public async Task EkleAsync(Bildirim bildirim, CancellationToken ct = default) =>
        await _db.Bildirimler.AddAsync(bildirim, ct);

    /// <summary>
    /// The branch filter runs in the database, while the Zaman sort and Take run in memory: 5 rows
    /// with adet 3 give the 3 newest, and adet 0 gives none.
    /// </summary>
    public async Task<IReadOnlyList<Bildirim>> SonlarAsync(Guid subeId, int adet, CancellationToken ct = default) =>
        (await _db.Bildirimler.Where(b => b.SubeId == subeId).ToListAsync(ct))
            .OrderByDescending(b => b.Zaman).Take(adet).ToList();

    public Task<Bildirim?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Bildirimler.FirstOrDefaultAsync(b => b.Id == id, ct);
}
