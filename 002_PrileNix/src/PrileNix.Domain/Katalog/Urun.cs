using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

/// <summary>Ürün boyu, ör. Küçük/Orta/Büyük.</summary>
public sealed class Boy : Entity
{
    private Boy() { }
    public string Ad { get; private set; } = default!;
    public Para Fiyat { get; private set; } = default!;
    /// <summary>Bu boyun bağlı olduğu seçenek. Null ise her seçenekle kullanılabilen standart bir boy.</summary>
    public Guid? SecenekId { get; private set; }

    public Boy(string ad, Para fiyat, Guid? secenekId = null)
    {
        if (fiyat.NegatifMi) throw new DomainException("Boy fiyatı negatif olamaz.");
        Ad = Guard.Dolu(ad, "Boy adı");
        Fiyat = fiyat;
        SecenekId = secenekId;
    }

    /// <summary>Girilen seçenek bu boyu destekliyor mu? Seçeneğe bağlı boy yalnız
    /// kendi seçeneği seçildiğinde uygundur; standart boy ise her seçenekle uyumlu.</summary>
    public bool SecenekleUyumlu(Guid? secenekId)
        => SecenekId is null || (SecenekId == secenekId);
}
