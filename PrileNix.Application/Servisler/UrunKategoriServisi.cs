/*
 * Lists and saves a branch's product categories. Saving either loads an existing category by id or
 * constructs a new one, then applies name, order and active flag through Yenile. Only a new
 * category is added to the repository, and one KaydetAsync follows.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;

namespace PrileNix.Application.Servisler;

public sealed record UrunKategoriSatiri(Guid Id, string Ad, int Sira, bool Aktif);

public sealed class UrunKategoriServisi
{
    private readonly IKategoriDeposu _kategoriler;
    private readonly IIsBirimi _isBirimi;

    public UrunKategoriServisi(IKategoriDeposu kategoriler, IIsBirimi isBirimi)
    {
        _kategoriler = kategoriler;
        _isBirimi = isBirimi;
    }

    /// <summary>Pasifler dahil, sıra ve ada göre.</summary>
    public async Task<IReadOnlyList<UrunKategoriSatiri>> ListeAsync(Guid subeId)
        => [.. (await _kategoriler.TumuAsync(subeId)).Select(k => new UrunKategoriSatiri(k.Id, k.Ad, k.Sira, k.Aktif))];

    public async Task<Guid> KaydetAsync(Guid subeId, Guid? id, string ad, int sira, bool aktif)
    {
        // A new category gets name and order in the constructor and again through Yenile, so the
        // active flag is applied the same way on both paths.
        var kategori = id is { } k ? await _kategoriler.BulAsync(k) : new Kategori(subeId, ad, sira);
        kategori.Yenile(ad, sira, aktif);
        // An existing category was loaded by BulAsync and is only changed, not added again.
        if (id is null) await _kategoriler.EkleAsync(kategori);
        await _isBirimi.KaydetAsync();
        return kategori.Id;
    }
}
