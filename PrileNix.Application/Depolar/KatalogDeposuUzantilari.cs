/*
 * Extension methods over the catalog and stock repositories. Each BulAsync awaits GetirAsync and
 * turns a null result into a UygulamaHatasi that the user sees. YeniAsync builds a stock item and
 * adds it to the repository.
 */
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Depolar;

/// <summary>Kaydı getirir; yoksa kullanıcıya gösterilen hata.</summary>
public static class KatalogDeposuUzantilari
{
    public static async Task<StokKalemi> BulAsync(this IStokDeposu depo, Guid id)
        => await depo.GetirAsync(id) ?? throw new UygulamaHatasi("Malzeme bulunamadı.");

    public static async Task<Urun> BulAsync(this IUrunDeposu depo, Guid id)
        => await depo.GetirAsync(id) ?? throw new UygulamaHatasi("Ürün bulunamadı.");

    public static async Task<Kategori> BulAsync(this IKategoriDeposu depo, Guid id)
        => await depo.GetirAsync(id) ?? throw new UygulamaHatasi("Kategori bulunamadı.");

    public static async Task<HammaddeKategorisi> BulAsync(this IHammaddeKategoriDeposu depo, Guid id)
        => await depo.GetirAsync(id) ?? throw new UygulamaHatasi("Kategori bulunamadı.");

    /// <summary>Yeni stok kalemi açar; alış fiyatı alanın kuralından geçer.</summary>
    public static async Task<StokKalemi> YeniAsync(this IStokDeposu depo,
        Guid subeId, string ad, Birim birim, decimal baslangicMiktari, decimal kritikSeviye, Para alisFiyati)
    {
        var kalem = new StokKalemi(subeId, ad, birim, baslangicMiktari, kritikSeviye);
        // The purchase price is set through AlisFiyatiniGuncelle after construction, so a new item
        // goes through the same checks as a price update.
        kalem.AlisFiyatiniGuncelle(alisFiyati);
        // The item is only added here. The caller still has to save through IIsBirimi, as the
        // services in this layer do after EkleAsync.
        await depo.EkleAsync(kalem);
        return kalem;
    }
}
