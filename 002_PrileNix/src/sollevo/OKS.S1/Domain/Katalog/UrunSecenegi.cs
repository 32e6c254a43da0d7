using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

/// <summary>
/// Bir ürünün seçeneği; seçildiğinde reçeteye eklenen <c>EkMalzemeler</c>'i taşır.
/// </summary>
public sealed class UrunSecenegi : Entity
{
    private readonly List<ReceteKalemi> _ekMalzemeler = [];

    private UrunSecenegi() { }

    public string Ad { get; private set; } = null!;

    public IReadOnlyList<ReceteKalemi> EkMalzemeler => _ekMalzemeler;

    public UrunSecenegi(string ad)
    {
        Ad = Guard.Dolu(ad, "Seçenek adı");
    }

    /// <summary>Zincirlenebilir; seçeneğin kendisini döndürür.</summary>
    public UrunSecenegi EkMalzemeEkle(ReceteKalemi kalem)
    {
        _ekMalzemeler.Add(kalem);
        return this;
    }
}
