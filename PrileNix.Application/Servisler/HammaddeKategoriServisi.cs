/*
 * Lists and saves raw-material categories for a branch. KaydetAsync edits the HammaddeKategorisi
 * when an id is given, otherwise it creates one, then commits through IIsBirimi.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Servisler;

public sealed record HammaddeKategoriSatiri(Guid Id, string Ad, bool Aktif);

public sealed class HammaddeKategoriServisi
{
    private readonly IHammaddeKategoriDeposu _kategoriler;
    private readonly IIsBirimi _isBirimi;

    public HammaddeKategoriServisi(IHammaddeKategoriDeposu kategoriler, IIsBirimi isBirimi)
    {
        _kategoriler = kategoriler;
        _isBirimi = isBirimi;
    }

    /// <summary>Pasifler dahil, ada göre.</summary>
    public async Task<IReadOnlyList<HammaddeKategoriSatiri>> ListeAsync(Guid subeId)
        => [.. (await _kategoriler.TumuAsync(subeId)).Select(k => new HammaddeKategoriSatiri(k.Id, k.Ad, k.Aktif))];

    public async Task<Guid> KaydetAsync(Guid subeId, Guid? id, string ad, bool aktif)
    {
        var kategori = id is { } k ? await _kategoriler.BulAsync(k) : new HammaddeKategorisi(subeId, ad);
        // Yenile runs on both paths, so a new category also takes the given aktif flag. Only new
        // categories are passed to EkleAsync; edits are committed by the KaydetAsync that follows.
        kategori.Yenile(ad, aktif);
        if (id is null) await _kategoriler.EkleAsync(kategori);
        await _isBirimi.KaydetAsync();
        return kategori.Id;
    }
}
