/*
 * Stores branch module switches, branch size names and each user's theme choice as keyed values in
 * the settings repository. Each key is a prefix plus the branch or user id. Reads pass a default
 * to the repository: Varsayilan for modules, an empty list for sizes and null for the theme. Every
 * write goes through YazAsync, which saves the unit of work straight away.
 */
using System.Globalization;
using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Şubenin modülleri ve boy adları, kullanıcının teması.</summary>
public sealed class AyarServisi
{
    /// <summary>
    /// Compares size names case-insensitively by Turkish rules, so "İri" and "iri" count as the
    /// same name.
    /// </summary>
    private static readonly StringComparer TurkceHarfDuyarsiz =
        StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);

    private readonly IAyarDeposu _ayarlar;
    private readonly IIsBirimi _isBirimi;

    public AyarServisi(IAyarDeposu ayarlar, IIsBirimi isBirimi)
    {
        _ayarlar = ayarlar;
        _isBirimi = isBirimi;
    }

    private static string ModulAnahtari(Guid subeId) => "moduller:" + subeId;
    private static string BoyAnahtari(Guid subeId) => "boylar:" + subeId;
    private static string TemaAnahtari(Guid kullaniciId) => "tema:" + kullaniciId;

    public Task<ModulAyarlari> ModulleriGetirAsync(Guid subeId) =>
        _ayarlar.OkuAsync(ModulAnahtari(subeId), ModulAyarlari.Varsayilan);

    public Task ModulleriKaydetAsync(Guid subeId, ModulAyarlari moduller) =>
        YazAsync(ModulAnahtari(subeId), moduller);

    public Task<IReadOnlyList<string>> BoyAdlariAsync(Guid subeId) =>
        _ayarlar.OkuAsync<IReadOnlyList<string>>(BoyAnahtari(subeId), []);

    /// <summary>Adları kırpar, boşları ve (büyük/küçük harf farkıyla) tekrarları atar, sırayı korur.</summary>
    public async Task<IReadOnlyList<string>> BoyAdlariKaydetAsync(Guid subeId, IReadOnlyList<string> adlar)
    {
        // Example: [" Büyük ", "", "büyük", "Küçük"] becomes ["Büyük", "Küçük"]. Distinct keeps
        // the first spelling it sees.
        IReadOnlyList<string> temiz = adlar.Select(a => a.Trim()).Where(a => a.Length > 0)
            .Distinct(TurkceHarfDuyarsiz).ToList();
        // The cleaned list, not the input, is both stored and returned.
        await YazAsync(BoyAnahtari(subeId), temiz);
        return temiz;
    }

    /// <summary>Kullanıcının koyu tema tercihi; hiç seçmediyse null.</summary>
    public Task<bool?> KullaniciTemasiAsync(Guid kullaniciId) =>
        _ayarlar.OkuAsync<bool?>(TemaAnahtari(kullaniciId), null);

    public Task KullaniciTemasiKaydetAsync(Guid kullaniciId, bool koyu) =>
        YazAsync(TemaAnahtari(kullaniciId), koyu);

    private async Task YazAsync<T>(string anahtar, T deger)
    {
        await _ayarlar.YazAsync(anahtar, deger);
        // Saving right after the write commits each setting change on its own.
        await _isBirimi.KaydetAsync();
    }
}
