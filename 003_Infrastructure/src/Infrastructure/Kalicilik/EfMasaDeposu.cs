/*
 * Reads a single Masa by Id from the Masalar set, giving null when no row matches.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Salonlar;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfMasaDeposu : IMasaDeposu
{
    private readonly CafeDbContext _db;
    public EfMasaDeposu(CafeDbContext db) => _db = db;

    public Task<Masa?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Masalar.FirstOrDefaultAsync(m => m.Id == id, ct);
}
