/*
 * Manages a branch's permission settings. The cashier discount limit and refund window live in the
 * permission table, exposed here in whole minutes and stored as a TimeSpan. Role screen
 * permissions are stored as text in the settings store under a branch and role key, falling back
 * to the domain template. A user with a list of their own uses it; otherwise they inherit their
 * role's set. Every change is saved once through the unit of work.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Application.Servisler;

public sealed record YetkiAyarlari(decimal KasiyerIndirimLimitiYuzde, int KasiyerIadeDakika);

/// <summary>
/// Ekran yetkilerinin sahibi: bir rol (KullaniciId null) ya da bir kullanıcı. Kisisel, kullanıcının rolünü değil
/// kendi listesini izlediğini söyler.
/// </summary>
public sealed record EkranYetkiSahibi(RolTuru Rol, Guid? KullaniciId, string Ad, bool Kisisel, IReadOnlySet<EkranYetkisi> Yetkiler);

/// <summary>
/// Şubenin yetki tablosu (kasiyerin indirim limiti ve iade süresi) ve ekran yetkileri: rolün ekranları ayarlarda
/// ("ekran-yetkileri:&lt;şube&gt;:&lt;rol&gt;"; yoksa domain şablonu), kullanıcınınki kendi listesinde.
/// </summary>
public sealed class YetkiAyarServisi
{
    private readonly IYetkiTablosuDeposu _tablolar;
    private readonly IAyarDeposu _ayarlar;
    private readonly IKullaniciDeposu _kullanicilar;
    private readonly IIsBirimi _isBirimi;

    public YetkiAyarServisi(IYetkiTablosuDeposu tablolar, IAyarDeposu ayarlar, IKullaniciDeposu kullanicilar, IIsBirimi isBirimi)
    {
        _tablolar = tablolar;
        _ayarlar = ayarlar;
        _kullanicilar = kullanicilar;
        _isBirimi = isBirimi;
    }

    /// <summary>
    /// The key combines the branch id and the enum name of the role.
    /// </summary>
    private static string RolAnahtari(Guid subeId, RolTuru rol) => $"ekran-yetkileri:{subeId}:{rol}";

    internal static async Task<IReadOnlySet<EkranYetkisi>> RolYetkileriOkuAsync(IAyarDeposu ayarlar, Guid subeId, RolTuru rol)
        => await ayarlar.GetirAsync(RolAnahtari(subeId, rol)) is { } metin ? EkranYetkileri.Oku(metin) : EkranYetkileri.Sablon(rol);

    public async Task<YetkiAyarlari> GetirAsync(Guid subeId)
    {
        var tablo = await _tablolar.GetirAsync(subeId);
        // TotalMinutes is cast to int, which truncates, so 90.5 minutes is reported as 90.
        return new YetkiAyarlari(tablo.KasiyerIndirimLimitiYuzde, (int)tablo.KasiyerIadeSuresi.TotalMinutes);
    }

    public async Task KaydetAsync(Guid subeId, YetkiAyarlari ayar)
    {
        var tablo = await _tablolar.GetirAsync(subeId);
        tablo.KasiyerIndirimLimitiniAyarla(ayar.KasiyerIndirimLimitiYuzde);
        // Minutes from the settings are turned back into a TimeSpan for the table, and the whole
        // table is written back through its repository.
        tablo.KasiyerIadeSuresiniAyarla(TimeSpan.FromMinutes(ayar.KasiyerIadeDakika));
        await _tablolar.KaydetAsync(subeId, tablo);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>Önce roller, sonra patron dışındaki kullanıcılar (ada göre) ve açabildikleri ekranlar.</summary>
    public async Task<IReadOnlyList<EkranYetkiSahibi>> EkranYetkileriAsync(Guid subeId)
    {
        var roller = new Dictionary<RolTuru, IReadOnlySet<EkranYetkisi>>();
        // Every RolTuru value is read, so a role with nothing stored still appears with its
        // template.
        foreach (var rol in Enum.GetValues<RolTuru>())
            roller[rol] = await RolYetkileriOkuAsync(_ayarlar, subeId, rol);
        // Owners are left out and users are ordered by name. Kisisel is true exactly when the user
        // has a list of their own; otherwise the role's set resolved above is shown.
        var kullanicilar = (await _kullanicilar.TumuAsync(subeId)).Where(k => !k.Patron).OrderBy(k => k.Ad)
            .Select(k => new EkranYetkiSahibi(k.Rol, k.Id, k.Ad, k.YetkiListesi is not null,
                k.YetkiListesi is null ? roller[k.Rol] : k.Yetkiler));
        // Roles come first in enum order, each with a null user id and its display name, followed
        // by the users.
        return [.. roller.Select(r => new EkranYetkiSahibi(r.Key, null, RolAdlari.Ad(r.Key), false, r.Value)), .. kullanicilar];
    }

    /// <summary>Kendi listesi olmayan bu roldeki kullanıcılar bir sonraki girişlerinde bu ekranları alır.</summary>
    public async Task RolYetkileriKaydetAsync(Guid subeId, RolTuru rol, IReadOnlyList<EkranYetkisi> yetkiler)
    {
        // The list is serialised with EkranYetkileri.Yaz, the format RolYetkileriOkuAsync reads
        // back through EkranYetkileri.Oku.
        await _ayarlar.KaydetAsync(RolAnahtari(subeId, rol), EkranYetkileri.Yaz(yetkiler));
        await _isBirimi.KaydetAsync();
    }

    public async Task KullaniciYetkileriKaydetAsync(Guid kullaniciId, IReadOnlyList<EkranYetkisi> yetkiler)
    {
        var kullanici = await _kullanicilar.GetirAsync(kullaniciId) ?? throw new UygulamaHatasi("Kullanıcı bulunamadı.");
        // The user's own list is replaced, which makes them stop following their role's screens.
        kullanici.YetkileriAyarla(yetkiler);
        await _isBirimi.KaydetAsync();
    }
}
