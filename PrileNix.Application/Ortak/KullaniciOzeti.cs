/*
 * Builds an immutable snapshot of the signed-in user. Its screen permissions are worked out once,
 * at creation, into a set, and later checks only test membership in that set.
 */
using PrileNix.Domain.Kimlik;

namespace PrileNix.Application.Ortak;

/// <summary>Oturumdaki kullanıcının ekranların okuduğu özeti; yetkiler girişte domainden alınır.</summary>
public sealed record KullaniciOzeti
{
    private readonly IReadOnlySet<EkranYetkisi> _yetkiler;

    private KullaniciOzeti(Guid id, string ad, RolTuru rol, bool patron, IReadOnlySet<EkranYetkisi> yetkiler)
    {
        Id = id;
        Ad = ad;
        Rol = rol;
        Patron = patron;
        _yetkiler = yetkiler;
    }

    public Guid Id { get; }
    public string Ad { get; }
    public RolTuru Rol { get; }
    public bool Patron { get; }

    /// <summary>rolYetkileri: rolün şubede kayıtlı ekranları; kendi listesi olmayan kullanıcı şablon yerine bunları alır.</summary>
    public static KullaniciOzeti Olustur(Kullanici kullanici, IReadOnlySet<EkranYetkisi>? rolYetkileri = null)
    {
        // If the user has no own permission list and role permissions are given, a patron gets
        // every screen and anyone else gets the role's screens. In every other case the user's own
        // YetkiliMi decides.
        Func<EkranYetkisi, bool> yetkili = kullanici.YetkiListesi is null && rolYetkileri is not null
            ? y => kullanici.Patron || rolYetkileri.Contains(y)
            : kullanici.YetkiliMi;
        // Each EkranYetkisi value is tested once into a new set, so later changes to the user or
        // role do not reach this snapshot.
        return new(kullanici.Id, kullanici.Ad, kullanici.Rol, kullanici.Patron,
            Enum.GetValues<EkranYetkisi>().Where(yetkili).ToHashSet());
    }

    public bool YetkiliMi(EkranYetkisi yetki) => _yetkiler.Contains(yetki);
}
