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

    public static KullaniciOzeti Olustur(Kullanici kullanici) =>
        new(kullanici.Id, kullanici.Ad, kullanici.Rol, kullanici.Patron,
            Enum.GetValues<EkranYetkisi>().Where(kullanici.YetkiliMi).ToHashSet());

    public bool YetkiliMi(EkranYetkisi yetki) => _yetkiler.Contains(yetki);
}
