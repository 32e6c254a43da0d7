/*
 * Holds a branch-scoped category with a name, sort order and active flag. The name must pass
 * Guard.Dolu on creation and in Yenile, while Sira accepts any integer.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

/// <summary>Ekranda ürün grubu; görüntü sınıflandırması için kullanılır.</summary>
public sealed class Kategori : AggregateRoot
{
    public Guid SubeId { get; private set; }
    public string Ad { get; private set; } = default!;
    public int Sira { get; private set; }
    public bool Aktif { get; private set; } = true;
    private Kategori() { }

    public Kategori(Guid subeId, string ad, int sira = 0)
    {
        SubeId = subeId;
        Ad = Guard.Dolu(ad, "Kategori adı");
        Sira = sira;
    }

    /// <summary>Var olan bir kategoriyi günceller.</summary>
    public void Yenile(string ad, int sira, bool aktif = true)
    {
        Ad = Guard.Dolu(ad, "Kategori adı");
        Sira = sira;
        // A call that omits aktif reactivates the category, because the parameter defaults to
        // true.
        Aktif = aktif;
    }
}
