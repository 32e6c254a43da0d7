/*
 * Adds ZaiyatKaydi rows and lists a branch's records newest first.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Stok;
using System.Collections.Generic;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfZaiyatDeposu : IZaiyatDeposu
{
    private readonly CafeDbContext _db;
    public EfZaiyatDeposu(CafeDbContext db) => _db = db;

    public async Task EkleAsync(ZaiyatKaydi zaiyat, CancellationToken ct = default) =>
        await _db.Zaiyatlar.AddAsync(zaiyat, ct);

    /// <summary>
    /// Returns every record of the branch with no paging; the SubeId filter runs in the database
    /// and the Zaman ordering in memory after loading.
    /// </summary>
    public async Task<IReadOnlyList<ZaiyatKaydi>> TumuAsync(Guid subeId, CancellationToken ct = default) =>
        (await _db.Zaiyatlar.Where(z => z.SubeId == subeId).ToListAsync(ct)).OrderByDescending(z => z.Zaman).ToList();
}
