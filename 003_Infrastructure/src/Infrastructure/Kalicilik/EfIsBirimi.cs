/*
 * Saves the context after draining domain events. Each round collects the events of every tracked
 * AggregateRoot, clears them and publishes them, and rounds repeat until one finds no events.
 * Orphaned recipe lines are then removed and SaveChangesAsync runs once.
 */
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfIsBirimi : IIsBirimi
{
    private const int EnFazlaTur = 50;

    private readonly CafeDbContext _db;
    private readonly IOlayYayincisi _yayinci;

    public EfIsBirimi(CafeDbContext db, IOlayYayincisi yayinci)
    {
        _db = db;
        _yayinci = yayinci;
    }

    public async Task KaydetAsync(CancellationToken ct = default)
    {
        int tur = 0;
        while (true)
        {
            // The EnFazlaTur cap of 50 rounds turns handlers that keep raising new events into an
            // exception instead of an endless loop.
            if (tur >= EnFazlaTur)
                throw new InvalidOperationException("Domain olayları sonsuz döngüye girdi.");

            // DetectChanges runs first so recipe lines with nulled links already show as Modified
            // when the orphan check reads their state.
            _db.ChangeTracker.DetectChanges();
            YetimReceteleriSil();

            var kokler = _db.ChangeTracker.Entries<AggregateRoot>().Select(e => e.Entity).ToList();
            var olaylar = kokler.SelectMany(k => k.DomainEvents).ToList();
            if (olaylar.Count == 0)
                break;

            // Events are cleared before publishing, so any event a handler raises during
            // YayinlaAsync stays on its root for the next round instead of being wiped.
            foreach (AggregateRoot kok in kokler)
                kok.ClearDomainEvents();
            foreach (IDomainEvent olay in olaylar)
                await _yayinci.YayinlaAsync(olay, ct);

            tur++;
        }

        _db.ChangeTracker.DetectChanges();
        YetimReceteleriSil();
        await _db.SaveChangesAsync(ct);
    }

    private void YetimReceteleriSil()
    {
        // Only Modified recipe lines whose UrunId and UrunSecenegiId are both null become Deleted;
        // Added and Unchanged lines are left alone.
        var yetimler = _db.ChangeTracker.Entries<ReceteKalemi>()
            .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Modified)
            .ToList();

        foreach (Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<ReceteKalemi> yetim in yetimler)
        {
            Guid? urunId = yetim.Property<Guid?>("UrunId").CurrentValue;
            Guid? secenekId = yetim.Property<Guid?>("UrunSecenegiId").CurrentValue;
            if (urunId is null && secenekId is null)
                yetim.State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
        }
    }
}
