/*
 * Entity Framework repositories, each wrapping the same CafeDbContext passed in through its
 * constructor. List reads filter by branch id (SubeId), while single lookups go by primary key
 * alone. Add, update and remove methods only stage changes in the context's change tracker, and
 * none of them calls SaveChanges, so the caller must save the shared context for anything to reach
 * the database.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Online;
using PrileNix.Domain.Salonlar;
using PrileNix.Domain.Stok;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class EfKategoriDeposu : IKategoriDeposu
{
    private readonly CafeDbContext _db;

    public EfKategoriDeposu(CafeDbContext db) {
        _db = db;
    }

    /// <summary>
    /// Sorts by Sira first, and categories with the same Sira fall back to alphabetical order by
    /// Ad, so the list order stays the same between calls.
    /// </summary>
    public async Task<IReadOnlyList<Kategori>> TumuAsync(Guid subeId, CancellationToken ct = default)
        => await _db.Kategoriler.Where(k => k.SubeId == subeId).OrderBy(k => k.Sira).ThenBy(k => k.Ad).ToListAsync(ct);

    public Task<Kategori?> GetirAsync(Guid id, CancellationToken ct = default)
        => _db.Kategoriler.FirstOrDefaultAsync(k => k.Id == id, ct);

    public async Task EkleAsync(Kategori kategori, CancellationToken ct = default)
        => await _db.Kategoriler.AddAsync(kategori, ct);
}

public sealed class EfHammaddeKategoriDeposu : IHammaddeKategoriDeposu
{
    private readonly CafeDbContext _db;

    public EfHammaddeKategoriDeposu(CafeDbContext db) {
        _db = db;
    }

    public async Task<IReadOnlyList<HammaddeKategorisi>> TumuAsync(Guid subeId, CancellationToken ct = default)
        => await _db.HammaddeKategorileri.Where(k => k.SubeId == subeId).OrderBy(k => k.Ad).ToListAsync(ct);

    public Task<HammaddeKategorisi?> GetirAsync(Guid id, CancellationToken ct = default)
        => _db.HammaddeKategorileri.FirstOrDefaultAsync(k => k.Id == id, ct);

    public async Task EkleAsync(HammaddeKategorisi kategori, CancellationToken ct = default)
        => await _db.HammaddeKategorileri.AddAsync(kategori, ct);
}

public sealed class EfSalonDeposu : ISalonDeposu
{
    private readonly CafeDbContext _db;

    public EfSalonDeposu(CafeDbContext db) {
        _db = db;
    }

    public async Task<IReadOnlyList<Salon>> TumuAsync(Guid subeId, CancellationToken ct = default)
        => await _db.Salonlar.Where(s => s.SubeId == subeId).OrderBy(s => s.Sira).ThenBy(s => s.Ad).ToListAsync(ct);

    public Task<Salon?> GetirAsync(Guid id, CancellationToken ct = default)
        => _db.Salonlar.FirstOrDefaultAsync(s => s.Id == id, ct);

    /// <summary>
    /// Fetches the tables of several salons in one query through Contains on the id collection, and
    /// an empty collection gives an empty list. Tables are sorted by Ad only, not grouped by salon.
    /// </summary>
    public async Task<IReadOnlyList<Masa>> MasalarAsync(IReadOnlyCollection<Guid> salonIdleri,
                                                        CancellationToken ct = default)
        => await _db.Masalar.Where(m => salonIdleri.Contains(m.SalonId)).OrderBy(m => m.Ad).ToListAsync(ct);

    public Task<Masa?> MasaGetirAsync(Guid id, CancellationToken ct = default)
        => _db.Masalar.FirstOrDefaultAsync(m => m.Id == id, ct);

    public async Task EkleAsync(Salon salon, CancellationToken ct = default)
        => await _db.Salonlar.AddAsync(salon, ct);

    public async Task MasaEkleAsync(Masa masa, CancellationToken ct = default)
        => await _db.Masalar.AddAsync(masa, ct);

    /// <summary>
    /// Sil and MasaSil are synchronous because Remove only changes tracked state and makes no
    /// database call.
    /// </summary>
    public void Sil(Salon salon) => _db.Salonlar.Remove(salon);

    public void MasaSil(Masa masa) => _db.Masalar.Remove(masa);
}

public sealed class EfAyarDeposu : IAyarDeposu
{
    private readonly CafeDbContext _db;

    public EfAyarDeposu(CafeDbContext db) {
        _db = db;
    }

    /// <summary>
    /// Returns null when no setting row has this key; otherwise it returns the stored Deger text.
    /// </summary>
    public async Task<string?> GetirAsync(string anahtar, CancellationToken ct = default)
        => (await _db.Ayarlar.FirstOrDefaultAsync(a => a.Anahtar == anahtar, ct))?.Deger;

    /// <summary>
    /// Works as an upsert. An existing row is tracked by the context and changed in place, so the
    /// new Deger is written on save. A missing key adds a new AyarKaydi instead.
    /// </summary>
    public async Task KaydetAsync(string anahtar, string deger, CancellationToken ct = default) {
        AyarKaydi? m = await _db.Ayarlar.FirstOrDefaultAsync(a => a.Anahtar == anahtar, ct);
        if (m is null) {
            _db.Ayarlar.Add(new AyarKaydi { Anahtar = anahtar, Deger = deger });
        }
        else {
            m.Deger = deger;
        }
    }
}

public sealed class EfOnlineSiparisDeposu : IOnlineSiparisDeposu
{
    private readonly CafeDbContext _db;

    public EfOnlineSiparisDeposu(CafeDbContext db) {
        _db = db;
    }

    public Task<OnlineSiparis?> GetirAsync(Guid id, CancellationToken ct = default)
        => _db.OnlineSiparisler.FirstOrDefaultAsync(s => s.Id == id, ct);

    /// <summary>
    /// Checks the context's Local view first, which holds entities already tracked in this unit of
    /// work, including ones added through EkleAsync but not yet saved. Only when nothing matches
    /// there does it query the database, so a caller can find an order with the same platform and
    /// external id that it staged earlier, which a database query alone would miss.
    /// </summary>
    public async Task<OnlineSiparis?> DisKimlikleGetirAsync(OnlinePlatform platform, string disKimlik,
                                                            CancellationToken ct = default)
        => _db.OnlineSiparisler.Local
            .FirstOrDefault(s => s.Platform == platform && s.DisKimlik == disKimlik)
        ?? await _db.OnlineSiparisler.FirstOrDefaultAsync(
            s => s.Platform == platform && s.DisKimlik == disKimlik, ct);

    public async Task EkleAsync(OnlineSiparis siparis, CancellationToken ct = default)
        => await _db.OnlineSiparisler.AddAsync(siparis, ct);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a row qualifies when it belongs to the branch and is
    /// either still open (neither Teslim nor Iptal) or carries the given Gun. For example, a Teslim
    /// order is returned only if its Gun equals gun, while a Yeni order from any earlier day is
    /// always returned.
    /// </summary>
    public async Task<IReadOnlyList<OnlineSiparis>> AktifVeGunlukAsync(Guid subeId, string gun,
                                                                       CancellationToken ct = default)
        => await _db.OnlineSiparisler.Where(s => s.SubeId == subeId
            && (s.Durum != OnlineDurum.Teslim && s.Durum != OnlineDurum.Iptal || s.Gun == gun)).ToListAsync(ct);

    public Task<int> YeniSayisiAsync(Guid subeId, CancellationToken ct = default)
        => _db.OnlineSiparisler.CountAsync(
            s => s.SubeId == subeId && s.Durum == OnlineDurum.Yeni, ct);

    /// <summary>
    /// Unlike AktifVeGunlukAsync, this returns every order of the given Gun whatever its status,
    /// and nothing from other days.
    /// </summary>
    public async Task<IReadOnlyList<OnlineSiparis>> GunlukAsync(Guid subeId, string gun, CancellationToken ct = default)
        => await _db.OnlineSiparisler
            .Where(s => s.SubeId == subeId && s.Gun == gun).ToListAsync(ct);
}

public sealed class EfKuryeDeposu : IKuryeDeposu
{
    private readonly CafeDbContext _db;

    public EfKuryeDeposu(CafeDbContext db) {
        _db = db;
    }

    public Task<Kurye?> GetirAsync(Guid id, CancellationToken ct = default)
        => _db.Kuryeler.FirstOrDefaultAsync(k => k.Id == id, ct);

    public async Task EkleAsync(Kurye kurye, CancellationToken ct = default)
        => await _db.Kuryeler.AddAsync(kurye, ct);

    public async Task<IReadOnlyList<Kurye>> ListeAsync(Guid subeId, CancellationToken ct = default)
        => await _db.Kuryeler.Where(k => k.SubeId == subeId).ToListAsync(ct);
}
