/*
 * Keeps a branch's own couriers: a list with active ones first, a save that edits or creates a
 * Kurye, and an active toggle. Each write commits once through IIsBirimi.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Online;

namespace PrileNix.Application.Servisler;

public sealed record KuryeSatiri(Guid Id, string Ad, string? Telefon, bool Aktif);

/// <summary>Şubenin kendi kuryeleri; silinmez, pasife alınır.</summary>
public sealed class KuryeServisi
{
    private readonly IKuryeDeposu _kuryeler;
    private readonly IIsBirimi _isBirimi;

    public KuryeServisi(IKuryeDeposu kuryeler, IIsBirimi isBirimi)
    {
        _kuryeler = kuryeler;
        _isBirimi = isBirimi;
    }

    /// <summary>Önce aktifler, ada göre.</summary>
    public async Task<IReadOnlyList<KuryeSatiri>> ListeAsync(Guid subeId)
        => [.. (await _kuryeler.ListeAsync(subeId)).OrderByDescending(k => k.Aktif).ThenBy(k => k.Ad)
            .Select(k => new KuryeSatiri(k.Id, k.Ad, k.Telefon, k.Aktif))];

    /// <summary>
    /// With an id, the existing courier is updated and an unknown id throws. Without one, a new
    /// Kurye is created and added. Both paths return the courier's Id.
    /// </summary>
    public async Task<Guid> KaydetAsync(Guid subeId, Guid? id, string ad, string? telefon)
    {
        Kurye kurye;
        if (id is { } k)
        {
            kurye = await KuryeAsync(k);
            kurye.Guncelle(ad, telefon);
        }
        else
        {
            kurye = Kurye.Olustur(subeId, ad, telefon);
            await _kuryeler.EkleAsync(kurye);
        }
        await _isBirimi.KaydetAsync();
        return kurye.Id;
    }

    public async Task AktifYapAsync(Guid id, bool aktif)
    {
        (await KuryeAsync(id)).AktifYap(aktif);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>
    /// Lookup shared by the edit and toggle paths; an unknown id throws UygulamaHatasi.
    /// </summary>
    private async Task<Kurye> KuryeAsync(Guid id)
        => await _kuryeler.GetirAsync(id) ?? throw new UygulamaHatasi("Kurye bulunamadı.");
}
