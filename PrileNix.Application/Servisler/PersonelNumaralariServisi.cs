/*
 * Keeps a list of staff name and phone pairs under one settings key; adding or removing rewrites
 * the whole list and commits each time. Phones are normalised when added, and a number already in
 * the list is refused.
 */
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Sadakat;

namespace PrileNix.Application.Servisler;

public sealed record PersonelNumarasi(string Ad, string Telefon);

/// <summary>Sadakat programının dışında tutulan personel telefonları.</summary>
public sealed class PersonelNumaralariServisi
{
    private const string Anahtar = "personel-numaralari";

    private readonly IAyarDeposu _ayarlar;
    private readonly IIsBirimi _isBirimi;

    public PersonelNumaralariServisi(IAyarDeposu ayarlar, IIsBirimi isBirimi)
    {
        _ayarlar = ayarlar;
        _isBirimi = isBirimi;
    }

    public Task<IReadOnlyList<PersonelNumarasi>> ListeAsync() =>
        _ayarlar.OkuAsync<IReadOnlyList<PersonelNumarasi>>(Anahtar, []);

    public async Task<PersonelNumarasi> EkleAsync(string ad, string telefon)
    {
        // The name must be filled; the phone is normalised before the duplicate check, so the
        // comparison is between normalised forms.
        var numara = new PersonelNumarasi(Guard.Dolu(ad, "Ad"), Musteri.TelefonNormalle(telefon));
        var liste = await ListeAsync();
        if (liste.Any(p => p.Telefon == numara.Telefon))
            throw new UygulamaHatasi("Bu numara zaten listede.");
        await YazAsync([.. liste, numara]);
        return numara;
    }

    /// <summary>
    /// Matches the text exactly against the stored, normalised numbers; a number not in the list is
    /// not an error, and the unchanged list is still written and committed.
    /// </summary>
    public async Task SilAsync(string telefon) =>
        await YazAsync((await ListeAsync()).Where(p => p.Telefon != telefon).ToList());

    private async Task YazAsync(IReadOnlyList<PersonelNumarasi> liste)
    {
        await _ayarlar.YazAsync(Anahtar, liste);
        await _isBirimi.KaydetAsync();
    }
}
