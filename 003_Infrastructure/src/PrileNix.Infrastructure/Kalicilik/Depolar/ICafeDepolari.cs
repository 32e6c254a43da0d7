/*
 * Entity Framework Core repositories for orders, shifts, stock, extras, products, users, returns
 * and invoices, all built on one injected CafeDbContext. Reads turn LINQ queries into SQL and use
 * Include to load the child collections a caller needs. Every entity is tracked except closed
 * shifts. EkleAsync and Kaldir only stage an insert or delete in the shared context, and nothing
 * here calls SaveChanges. Staged changes are written only when that same context instance is
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using PrileNix.Domain.Stok;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfSiparisDeposu : ISiparisDeposu
{
    private readonly CafeDbContext _db;
    public EfSiparisDeposu(CafeDbContext db) => _db = db;

    /// <summary>
    /// Loads the order with its line items and payments so they can be read or changed together;
    /// returns null when the id is not found.
    /// </summary>
    public Task<Siparis?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Siparisler.Include(s => s.Kalemler).Include(s => s.Odemeler).FirstOrDefaultAsync(s => s.Id == id, ct);

    public async Task<int> SonrakiNoAsync(Guid subeId, CancellationToken ct = default) =>
        await _db.Siparisler.Where(s => s.SubeId == subeId).MaxAsync(s => (int?)s.No, ct) is { } max ? max + 1 : 1;

    /// <summary>
    /// Returns paid orders only, newest number first, capped at adet; an adet of 0 gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<Siparis>> SonSatislarAsync(Guid subeId, int adet, CancellationToken ct = default) =>
        await _db.Siparisler.Include(s => s.Kalemler).Include(s => s.Odemeler)
            .Where(s => s.SubeId == subeId && s.Durum == SiparisDurumu.Odendi)
            .OrderByDescending(s => s.No)
            .Take(adet)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<Siparis>> OdenmisSiparislerAsync(Guid subeId, DateTimeOffset baslangic, DateTimeOffset bitis, CancellationToken ct = default)
    {
        // Loads every paid order of the branch, with items and payments, before any date filtering
        // takes place.
        var liste = await _db.Siparisler.Include(s => s.Kalemler).Include(s => s.Odemeler)
            .Where(s => s.SubeId == subeId && s.Durum == SiparisDurumu.Odendi)
            .ToListAsync(ct);
        // Zaman kiyasi bellekte yapilir: SQLite, DateTimeOffset siralamasi/karsilastirmasi
        // icin desteklenmeyen bir ceviri uretiyor.
        return [.. liste.Where(s => s.KapanisZamani >= baslangic && s.KapanisZamani < bitis)];
    }

    /// <summary>
    /// Only marks the order as Added in the change tracker; no row exists until the context is
    /// saved.
    /// </summary>
    public async Task EkleAsync(Siparis siparis, CancellationToken ct = default) =>
        await _db.Siparisler.AddAsync(siparis, ct);
}

public sealed class EfVardiyaDeposu : IVardiyaDeposu
{
    private readonly CafeDbContext _db;
    public EfVardiyaDeposu(CafeDbContext db) => _db = db;

    public Task<Vardiya?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Vardiyalar.FirstOrDefaultAsync(v => v.Id == id, ct);

    /// <summary>
    /// Returns null when the branch has no shift whose state is open.
    /// </summary>
    public Task<Vardiya?> AcikVardiyaAsync(Guid subeId, CancellationToken ct = default) =>
        _db.Vardiyalar.FirstOrDefaultAsync(v => v.SubeId == subeId && v.Durum == VardiyaDurumu.Acik, ct);

    public async Task<IReadOnlyList<Vardiya>> KapaliVardiyalarAsync(Guid subeId, CancellationToken ct = default) =>
        await _db.Vardiyalar.AsNoTracking()
            .Where(v => v.SubeId == subeId && v.Durum == VardiyaDurumu.Kapali)
            .ToListAsync(ct);

    public async Task EkleAsync(Vardiya vardiya, CancellationToken ct = default) =>
        await _db.Vardiyalar.AddAsync(vardiya, ct);
}

public sealed class EfStokDeposu : IStokDeposu
{
    private readonly CafeDbContext _db;
    public EfStokDeposu(CafeDbContext db) => _db = db;

    public Task<StokKalemi?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.StokKalemleri.FirstOrDefaultAsync(s => s.Id == id, ct);

    public async Task<IReadOnlyDictionary<Guid, StokKalemi>> GetirAsync(IEnumerable<Guid> idler, CancellationToken ct = default)
    {
        // Distinct removes repeated ids, and ToList enumerates the input once so Contains can
        // become a SQL IN list.
        var liste = idler.Distinct().ToList();
        // Ids with no matching row are simply absent from the dictionary, so callers must check
        // the key before using it.
        return (await _db.StokKalemleri.Where(s => liste.Contains(s.Id)).ToListAsync(ct))
            .ToDictionary(s => s.Id);
    }

    public async Task<IReadOnlyList<StokKalemi>> TumuAsync(Guid subeId, CancellationToken ct = default) =>
        await _db.StokKalemleri.Where(s => s.SubeId == subeId).OrderBy(s => s.Ad).ToListAsync(ct);

    public async Task EkleAsync(StokKalemi kalem, CancellationToken ct = default) =>
        await _db.StokKalemleri.AddAsync(kalem, ct);
}

public sealed class EfEkstraDeposu : IEkstraDeposu
{
    private readonly CafeDbContext _db;
    public EfEkstraDeposu(CafeDbContext db) => _db = db;

    public Task<Ekstra?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Ekstralar.FirstOrDefaultAsync(e => e.Id == id, ct);

    public async Task<IReadOnlyList<Ekstra>> GetirAsync(IEnumerable<Guid> idler, CancellationToken ct = default)
    {
        var liste = idler.Distinct().ToList();
        // Unknown ids are skipped, so the result can hold fewer extras than were requested.
        return await _db.Ekstralar.Where(e => liste.Contains(e.Id)).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Ekstra>> TumuAsync(CancellationToken ct = default) =>
        (await _db.Ekstralar.ToListAsync(ct)).OrderBy(e => e.GrupAdi).ThenBy(e => e.Ad).ToList();

    public async Task EkleAsync(Ekstra ekstra, CancellationToken ct = default) =>
        await _db.Ekstralar.AddAsync(ekstra, ct);

    /// <summary>
    /// Synchronous because Remove only marks the extra as Deleted in the tracker; the row goes when
    /// the context is saved.
    /// </summary>
    public void Kaldir(Ekstra ekstra) => _db.Ekstralar.Remove(ekstra);
}

public sealed class EfUrunDeposu : IUrunDeposu
{
    private readonly CafeDbContext _db;
    public EfUrunDeposu(CafeDbContext db) => _db = db;

    /// <summary>
    /// Shared base query that includes the recipe, sizes, and options with their extra materials.
    /// All three product reads go through it, so each returned product has its full graph.
    /// </summary>
    private IQueryable<Urun> Tam() => _db.Urunler
        .Include(u => u.Recete)
        .Include(u => u.Boylar)
        .Include(u => u.Secenekler).ThenInclude(s => s.EkMalzemeler);

    public Task<Urun?> GetirAsync(Guid id, CancellationToken ct = default) =>
        Tam().FirstOrDefaultAsync(u => u.Id == id, ct);

    public async Task<IReadOnlyList<Urun>> AktifUrunlerAsync(Guid subeId, CancellationToken ct = default) =>
        await Tam().Where(u => u.SubeId == subeId && u.Aktif).OrderBy(u => u.Ad).ToListAsync(ct);

    public async Task<IReadOnlyList<Urun>> TumuAsync(Guid subeId, CancellationToken ct = default) =>
        await Tam().Where(u => u.SubeId == subeId).OrderBy(u => u.Ad).ToListAsync(ct);

    public async Task EkleAsync(Urun urun, CancellationToken ct = default) =>
        await _db.Urunler.AddAsync(urun, ct);
}

public sealed class EfKullaniciDeposu : IKullaniciDeposu
{
    private readonly CafeDbContext _db;
    public EfKullaniciDeposu(CafeDbContext db) => _db = db;

    public Task<Kullanici?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Kullanicilar.FirstOrDefaultAsync(k => k.Id == id, ct);

    /// <summary>
    /// The lookup is scoped to the branch, so the same user name in another branch never matches.
    /// </summary>
    public Task<Kullanici?> KullaniciAdiylaGetirAsync(Guid subeId, string kullaniciAdi, CancellationToken ct = default) =>
        _db.Kullanicilar.FirstOrDefaultAsync(k => k.SubeId == subeId && k.KullaniciAdi == kullaniciAdi, ct);

    /// <summary>
    /// Unlike TumuAsync, inactive users are left out; both sort by Ad.
    /// </summary>
    public async Task<IReadOnlyList<Kullanici>> AktifKullanicilarAsync(Guid subeId, CancellationToken ct = default) =>
        await _db.Kullanicilar.Where(k => k.SubeId == subeId && k.Aktif).OrderBy(k => k.Ad).ToListAsync(ct);

    public async Task<IReadOnlyList<Kullanici>> TumuAsync(Guid subeId, CancellationToken ct = default) =>
        await _db.Kullanicilar.Where(k => k.SubeId == subeId).OrderBy(k => k.Ad).ToListAsync(ct);

    public async Task EkleAsync(Kullanici kullanici, CancellationToken ct = default) =>
        await _db.Kullanicilar.AddAsync(kullanici, ct);
}

public sealed class EfIadeDeposu : IIadeDeposu
{
    private readonly CafeDbContext _db;
    public EfIadeDeposu(CafeDbContext db) => _db = db;

    public Task<Iade?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Iadeler.Include(i => i.OdemeSatirlari).FirstOrDefaultAsync(i => i.Id == id, ct);

    public async Task EkleAsync(Iade iade, CancellationToken ct = default) =>
        await _db.Iadeler.AddAsync(iade, ct);
}

public sealed class EfFaturaDeposu : IFaturaDeposu
{
    private readonly CafeDbContext _db;
    public EfFaturaDeposu(CafeDbContext db) => _db = db;

    public Task<Fatura?> GetirAsync(Guid id, CancellationToken ct = default) =>
        _db.Faturalar.Include(f => f.Kalemler).FirstOrDefaultAsync(f => f.Id == id, ct);

    public async Task EkleAsync(Fatura fatura, CancellationToken ct = default) =>
        await _db.Faturalar.AddAsync(fatura, ct);
}
