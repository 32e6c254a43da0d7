/*
 * Lists, creates, edits and deletes extras, each tied to a stock item by HammaddeId. Listing loads
 * all extras, then fetches their stock items in one batch to fill in the names. Saving looks up
 * the stock item first to take its unit, so an extra's unit follows its raw material on every
 * save. Each change is committed through the unit of work.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Ekstralar ekranının satırı; satıldığında HammaddeId'den Miktar düşer.</summary>
public sealed record EkstraKaydi(
    Guid Id, string Ad, string GrupAdi, Guid HammaddeId, string HammaddeAdi, decimal Miktar, string MiktarMetni, Para Fiyat);

/// <summary>Hammaddeye bağlı ekstralar. Ekstra şubeye bağlı değildir (alan kuralı); hammaddesi şubeden seçilir.</summary>
public sealed class EkstraServisi
{
    private readonly IEkstraDeposu _ekstralar;
    private readonly IStokDeposu _stoklar;
    private readonly IIsBirimi _isBirimi;

    public EkstraServisi(IEkstraDeposu ekstralar, IStokDeposu stoklar, IIsBirimi isBirimi)
    {
        _ekstralar = ekstralar;
        _stoklar = stoklar;
        _isBirimi = isBirimi;
    }

    /// <summary>Bütün ekstralar, grup ve ada göre (satış ekranındaki gibi).</summary>
    public async Task<IReadOnlyList<EkstraKaydi>> ListeAsync(Guid subeId)
    {
        var ekstralar = await _ekstralar.TumuAsync();
        // All referenced stock items are fetched in one batch lookup. An extra whose item is
        // missing shows "Bilinmeyen malzeme" instead of failing.
        var stoklar = await _stoklar.GetirAsync(ekstralar.Select(e => e.HammaddeId));
        return [.. ekstralar.Select(e => new EkstraKaydi(e.Id, e.Ad, e.GrupAdi, e.HammaddeId,
            stoklar.GetValueOrDefault(e.HammaddeId)?.Ad ?? "Bilinmeyen malzeme", e.Miktar, BirimMetni.Yaz(e.Miktar, e.Birim), e.Fiyat))];
    }

    /// <summary>Birim hammaddeden gelir.</summary>
    public async Task<Guid> KaydetAsync(Guid subeId, Guid? id, string ad, string grupAdi, Guid hammaddeId, decimal miktar, Para fiyat)
    {
        // This runs before any edit. An unknown hammaddeId fails with "Malzeme bulunamadı." and
        // leaves the extra untouched.
        var birim = (await _stoklar.BulAsync(hammaddeId)).Birim;
        Ekstra ekstra;
        // A given id means edit, and that extra must exist, otherwise "Ekstra bulunamadı." is
        // raised. A null id creates a new extra.
        if (id is { } eid)
        {
            ekstra = await BulAsync(eid);
            ekstra.Duzenle(ad, grupAdi, hammaddeId, miktar, birim, fiyat);
        }
        else
        {
            ekstra = new Ekstra(ad, grupAdi, hammaddeId, miktar, birim, fiyat);
            await _ekstralar.EkleAsync(ekstra);
        }
        await _isBirimi.KaydetAsync();
        return ekstra.Id;
    }

    public async Task SilAsync(Guid id)
    {
        // The lookup comes first, so deleting an unknown id raises a user-facing error and Kaldir
        // is never called.
        _ekstralar.Kaldir(await BulAsync(id));
        await _isBirimi.KaydetAsync();
    }

    private async Task<Ekstra> BulAsync(Guid id) => await _ekstralar.GetirAsync(id) ?? throw new UygulamaHatasi("Ekstra bulunamadı.");
}
