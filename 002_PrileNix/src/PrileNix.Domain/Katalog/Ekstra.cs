/*
 * Models a selectable extra tied to a raw-material Id with a quantity, unit and sale price, plus a
 * record that pairs an extra with a count. The public constructor and Duzenle run the same checks:
 * the name and group go through Guard.Dolu, the quantity through Guard.Pozitif, and a negative
 * price throws a DomainException.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

/// <summary>Hammaddeye bağlı ekstra; satış fiyatı Fiyat alanındadır.</summary>
public sealed class Ekstra : Entity
{
    private Ekstra() { }
    /// <summary>Ekranda gösterilen ad.</summary>
    public string Ad { get; private set; } = default!;
    /// <summary>Ekstranın ait olduğu ekstra grubunun adı (ör. «Soslu»).</summary>
    public string GrupAdi { get; private set; } = default!;
    public Guid HammaddeId { get; private set; }
    public decimal Miktar { get; private set; }
    public Birim Birim { get; private set; }
    public Para Fiyat { get; private set; } = default!;

    public Ekstra(string ad, string grupAdi, Guid hammaddeId, decimal miktar, Birim birim, Para fiyat)
    {
        Ad = Guard.Dolu(ad, "Ekstra adı");
        GrupAdi = Guard.Dolu(grupAdi, "Ekstra grubu");
        Guard.Pozitif(miktar, "Ekstra miktarı");
        if (fiyat.NegatifMi) throw new DomainException("Ekstra fiyatı negatif olamaz.");
        HammaddeId = hammaddeId;
        Miktar = miktar;
        Birim = birim;
        Fiyat = fiyat;
    }

    /// <summary>Var olan bir ekstranın alanlarını günceller; Id değişmez.</summary>
    public void Duzenle(string ad, string grupAdi, Guid hammaddeId, decimal miktar, Birim birim, Para fiyat)
    {
        // Quantity and price are checked before any field is assigned, so a rejected quantity or
        // price leaves the existing values unchanged.
        Guard.Pozitif(miktar, "Ekstra miktarı");
        if (fiyat.NegatifMi) throw new DomainException("Ekstra fiyatı negatif olamaz.");
        Ad = Guard.Dolu(ad, "Ekstra adı");
        GrupAdi = Guard.Dolu(grupAdi, "Ekstra grubu");
        HammaddeId = hammaddeId;
        Miktar = miktar;
        Birim = birim;
        Fiyat = fiyat;
    }
}

/// <summary>
/// Adet defaults to 1 and is not validated here.
/// </summary>
public sealed record EkstraSecimi(Ekstra Ekstra, int Adet = 1);
