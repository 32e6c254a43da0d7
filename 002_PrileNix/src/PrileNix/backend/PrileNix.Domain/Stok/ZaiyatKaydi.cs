/*
 * Records a stock loss that is not counted as a sale, for either a stock item or a product. Each
 * of the two factories builds the record together with its list of stock deductions: a single
 * deduction for a stock item, or the list returned by urun.SarfiyatHesapla for a product. StokDus
 * is called afterwards with the loaded stock items and applies those deductions.
 */
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Katalog;

namespace PrileNix.Domain.Stok;

/// <summary>
/// Zaiyat/fire: stoktan düşen AMA satış SAYILMAYAN kayıp.
/// Hammadde ya da ürün için tutulabilir.
/// </summary>
public sealed class ZaiyatKaydi : AggregateRoot
{
    private ZaiyatKaydi() { }

    public Guid SubeId { get; private set; }

    /// <summary>Zaiyatın hammadde mi ürün mü olduğu.</summary>
    public ZaiyatHedefi Hedef { get; private set; }
    public Guid HedefId { get; private set; }
    public string HedefAdi { get; private set; }
    /// <summary>Hammadde zaiyatında stok birimindeki miktar; ürün zaiyatında adet.</summary>
    public decimal Miktar { get; private set; }
    public string Sebep { get; private set; }
    public string? Aciklama { get; private set; }
    public Guid KullaniciId { get; private set; }
    public Guid? VardiyaId { get; private set; }
    public DateTimeOffset Zaman { get; private set; }

    /// <summary>Gerçekte düşülen stoklar. Ürün zaiyatında reçeteden.</summary>
    public IReadOnlyList<StokDusumu> Dusumler { get; private set; }

    /// <summary>
    /// Does no validation of its own, so the static factories are responsible for checking amount
    /// and reason before calling it.
    /// </summary>
    private ZaiyatKaydi(
        Guid subeId, ZaiyatHedefi hedef, Guid hedefId, string hedefAdi,
        decimal miktar, string sebep, string? aciklama, Guid kullaniciId,
        Guid? vardiyaId, DateTimeOffset zaman, IReadOnlyList<StokDusumu> dusumler)
    {
        SubeId = subeId;
        Hedef = hedef;
        HedefId = hedefId;
        HedefAdi = hedefAdi;
        Miktar = miktar;
        Sebep = sebep;
        Aciklama = aciklama;
        KullaniciId = kullaniciId;
        VardiyaId = vardiyaId;
        Zaman = zaman;
        Dusumler = dusumler;
    }

    /// <summary>Hammadde zaiyatı: doğrudan o kalem, o miktar.</summary>
    public static ZaiyatKaydi HammaddeZaiyati(
        StokKalemi stok, decimal miktar, string sebep, string? aciklama,
        Guid kullaniciId, Guid? vardiyaId, DateTimeOffset simdi)
    {
        Guard.Pozitif(miktar, "Zaiyat miktarı");
        // The deduction equals the recorded amount in the item's own unit; for example, 2.5 of a
        // kilogram item yields one StokDusumu of 2.5 in that unit.
        var dusumler = new List<StokDusumu> { new(stok.Id, miktar, stok.Birim) };
        return new ZaiyatKaydi(stok.SubeId, ZaiyatHedefi.Hammadde, stok.Id, stok.Ad,
            miktar, Guard.Dolu(sebep, "Zaiyat sebebi"), aciklama?.Trim(),
            kullaniciId, vardiyaId, simdi, dusumler);
    }

    /// <summary>Ürün zaiyatı: reçeteden hesaplanan stok düşümleri kaydedilir, satışa gitmez.</summary>
    public static ZaiyatKaydi UrunZaiyati(
        Urun urun, UrunSecimi secim, int adet, string sebep, string? aciklama,
        Guid kullaniciId, Guid? vardiyaId, DateTimeOffset simdi)
    {
        // Here adet is not checked before SarfiyatHesapla, and the stored Miktar is this product
        // count rather than a stock amount.
        var dusumler = urun.SarfiyatHesapla(secim, adet);
        return new ZaiyatKaydi(urun.SubeId, ZaiyatHedefi.Urun, urun.Id, urun.Ad,
            adet, Guard.Dolu(sebep, "Zaiyat sebebi"), aciklama?.Trim(),
            kullaniciId, vardiyaId, simdi, dusumler);
    }

    /// <summary>Stok düşümü — önce tüm kalemlerin varlığı denetlenir, sonra düşülür.</summary>
    public void StokDus(
        IReadOnlyDictionary<Guid, StokKalemi> stoklar, DateTimeOffset simdi)
    {
        // Every id is checked before any item is touched, so a missing item throws with no stock
        // changed; otherwise earlier items would already be reduced.
        foreach (var d in Dusumler)
            if (!stoklar.ContainsKey(d.StokKalemiId))
                throw new DomainException("Zaiyattaki bir stok kalemi bulunamadı.");
        // Each Dus rejects a non-positive amount, may raise critical or out-of-stock events, and
        // allows stock to go negative; an item listed twice is reduced twice.
        foreach (var d in Dusumler)
            stoklar[d.StokKalemiId].Dus(d.Miktar, simdi);
    }
}
