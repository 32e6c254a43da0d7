using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Depolar;

/// <summary>Şubenin kaydını getirir; yoksa ya da başka şubenin ise kullanıcıya gösterilen hata.</summary>
public static class KatalogDeposuUzantilari
{
    public static async Task<StokKalemi> SubedeGetirAsync(this IStokDeposu depo, Guid id, Guid subeId)
        => await depo.GetirAsync(id) is { } s && s.SubeId == subeId ? s : throw new UygulamaHatasi("Malzeme bu şubede bulunamadı.");

    public static async Task<Urun> SubedeGetirAsync(this IUrunDeposu depo, Guid id, Guid subeId)
        => await depo.GetirAsync(id) is { } u && u.SubeId == subeId ? u : throw new UygulamaHatasi("Ürün bulunamadı.");

    public static async Task<Kategori> SubedeGetirAsync(this IKategoriDeposu depo, Guid id, Guid subeId)
        => await depo.GetirAsync(id) is { } k && k.SubeId == subeId ? k : throw new UygulamaHatasi("Kategori bulunamadı.");

    public static async Task<HammaddeKategorisi> SubedeGetirAsync(this IHammaddeKategoriDeposu depo, Guid id, Guid subeId)
        => await depo.GetirAsync(id) is { } k && k.SubeId == subeId ? k : throw new UygulamaHatasi("Kategori bulunamadı.");

    /// <summary>Yeni stok kalemi açar; alış fiyatı alanın kuralından geçer.</summary>
    public static async Task<StokKalemi> YeniAsync(this IStokDeposu depo,
        Guid subeId, string ad, Birim birim, decimal baslangicMiktari, decimal kritikSeviye, Para alisFiyati)
    {
        if (baslangicMiktari < 0)
            throw new UygulamaHatasi("Başlangıç miktarı negatif olamaz.");
        var kalem = new StokKalemi(subeId, ad, birim, baslangicMiktari, kritikSeviye);
        kalem.AlisFiyatiniGuncelle(alisFiyati);
        await depo.EkleAsync(kalem);
        return kalem;
    }
}
