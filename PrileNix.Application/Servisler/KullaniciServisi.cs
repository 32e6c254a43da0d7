/*
 * Manages a branch's staff: the list with display role names, adding users with a unique user
 * name, changing role or active state, and issuing temporary PINs. Each write loads the Kullanici,
 * calls one domain method on it and commits through IIsBirimi. The rules themselves live in
 * Kullanici.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Application.Servisler;

/// <summary>RolAdi ekranda gösterilen: patronda "Patron".</summary>
public sealed record KullaniciSatiri(
    Guid Id, string Ad, string KullaniciAdi, RolTuru Rol, string RolAdi, bool Patron, bool Aktif, bool PinDegismeli);

/// <summary>Rolün ekrandaki adı.</summary>
public static class RolAdlari
{
    /// <summary>
    /// Any RolTuru value other than Yonetici and Kasiyer shows as "Garson".
    /// </summary>
    public static string Ad(RolTuru rol) => rol switch
    {
        RolTuru.Yonetici => "Müdür",
        RolTuru.Kasiyer => "Kasiyer",
        _ => "Garson",
    };
}

/// <summary>Personel: ekleme, rol, pasif/aktif ve geçici PIN (kurallar Kullanici'da).</summary>
public sealed class KullaniciServisi
{
    private readonly IKullaniciDeposu _kullanicilar;
    private readonly IParolaHasher _hasher;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public KullaniciServisi(IKullaniciDeposu kullanicilar, IParolaHasher hasher, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _kullanicilar = kullanicilar;
        _hasher = hasher;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    /// <summary>Önce aktifler, ada göre.</summary>
    public async Task<IReadOnlyList<KullaniciSatiri>> ListeAsync(Guid subeId)
        => [.. (await _kullanicilar.TumuAsync(subeId)).OrderByDescending(k => k.Aktif).ThenBy(k => k.Ad)
            .Select(k => new KullaniciSatiri(k.Id, k.Ad, k.KullaniciAdi, k.Rol,
                k.Patron ? "Patron" : RolAdlari.Ad(k.Rol), k.Patron, k.Aktif, k.PinDegismeli))];

    /// <summary>
    /// Returns the new user's Id. A user name that is already taken throws before anything is added
    /// or saved.
    /// </summary>
    public async Task<Guid> EkleAsync(Guid subeId, string ad, string kullaniciAdi, RolTuru rol, string pin)
    {
        // The user is built first, so the duplicate check below uses the user name as
        // Kullanici.Olustur stored it, not the raw input.
        var kullanici = Kullanici.Olustur(subeId, ad, kullaniciAdi, rol, pin, _hasher);
        // Giriş kullanıcı adıyla yapılır; aynı ad ikinci kez verilemez.
        if (await _kullanicilar.KullaniciAdiylaGetirAsync(subeId, kullanici.KullaniciAdi) is not null)
            throw new UygulamaHatasi($"\"{kullanici.KullaniciAdi}\" kullanıcı adı zaten var.");
        await _kullanicilar.EkleAsync(kullanici);
        await _isBirimi.KaydetAsync();
        return kullanici.Id;
    }

    public async Task RolDegistirAsync(Guid id, RolTuru rol)
    {
        (await KullaniciAsync(id)).RolDegistir(rol);
        await _isBirimi.KaydetAsync();
    }

    public async Task AktifYapAsync(Guid id, bool aktif)
    {
        // Pass true to make the user active and false to make them passive; the change is
        // committed right away.
        var kullanici = await KullaniciAsync(id);
        if (aktif) kullanici.AktifYap();
        else kullanici.PasifYap();
        await _isBirimi.KaydetAsync();
    }

    /// <summary>Kullanıcı 24 saat içinde bu PIN'le girip kendi PIN'ini belirler.</summary>
    public async Task GeciciPinVerAsync(Guid id, string geciciPin, Guid yoneticiId)
    {
        (await KullaniciAsync(id)).GeciciPinVer(geciciPin, yoneticiId, _hasher, _zaman.Simdi);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>
    /// Shared loader for the write methods; an unknown id throws UygulamaHatasi with a message
    /// meant for the user.
    /// </summary>
    private async Task<Kullanici> KullaniciAsync(Guid id)
        => await _kullanicilar.GetirAsync(id) ?? throw new UygulamaHatasi("Kullanıcı bulunamadı.");
}
