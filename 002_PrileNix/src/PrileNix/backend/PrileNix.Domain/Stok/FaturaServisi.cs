using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Stok;

/// <summary>
/// Fatura onay/iptal akışının stok tarafı. Fatura kendi durumunu, bu servis
/// stoğu değiştirmekten sorumlu.
///
/// Fatura kendi stok kalemlerine dokunamıyor; bu yüzden onay,
/// Fatura durumunun değişmesi ve kalemlerin StokKalemi.Ekle çağrısına bölünüyor.
/// Önce tüm stok kalemlerinin varlığı denetlenir, sonra durum değişir.
/// </summary>
public static class FaturaServisi
{
    /// <summary>Onayla. Stok artar; her kalemde alış fiyatı güncellenir.</summary>
    public static void Onayla(
        Fatura fatura,
        IReadOnlyDictionary<Guid, StokKalemi> stoklar,
        DateTimeOffset simdi)
    {
        foreach (var k in fatura.Kalemler)
            if (!stoklar.ContainsKey(k.StokKalemiId))
                throw new DomainException("Faturadaki bir stok kalemi bulunamadı.");

        fatura.OnaylaDurumu();

        foreach (var k in fatura.Kalemler)
        {
            var stok = stoklar[k.StokKalemiId];
            stok.Ekle(k.Miktar, simdi);
            stok.AlisFiyatiniGuncelle(k.BirimFiyat);
        }
    }

    /// <summary>İptal. Onaylanmıştı; stoktan geri düşülür.</summary>
    public static void Iptal(
        Fatura fatura,
        IReadOnlyDictionary<Guid, StokKalemi> stoklar,
        DateTimeOffset simdi)
    {
        foreach (var k in fatura.Kalemler)
            if (!stoklar.ContainsKey(k.StokKalemiId))
                throw new DomainException("Faturadaki bir stok kalemi bulunamadı.");

        fatura.IptalDurumu();

        foreach (var k in fatura.Kalemler)
            stoklar[k.StokKalemiId].Dus(k.Miktar, simdi);
    }
}
