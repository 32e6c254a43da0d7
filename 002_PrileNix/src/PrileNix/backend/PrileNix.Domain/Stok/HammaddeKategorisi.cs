using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Stok;

/// <summary>
/// Stok kalemleri için sınıflama, örneğin "iç tüketim" günlük raporlaması.
/// Kategori yalnızca şube, ad ve aktiflik bilgisini taşır.
/// </summary>
public sealed class HammaddeKategorisi : AggregateRoot
{
    private HammaddeKategorisi() { }

    public Guid SubeId { get; private set; }
    public string Ad { get; private set; }
    public bool Aktif { get; private set; } = true;

    public HammaddeKategorisi(Guid subeId, string ad)
    {
        SubeId = subeId;
        Ad = Guard.Dolu(ad, "Kategori adı");
    }

    public void Yenile(string ad, bool aktif)
    {
        Ad = Guard.Dolu(ad, "Kategori adı");
        Aktif = aktif;
    }
}
