/*
 * Handles first-run setup. It reports whether a branch already exists; if none does, KurAsync
 * creates the Sube together with its first user.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Isletme;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Application.Servisler;

public sealed class KurulumServisi
{
    private readonly ISubeDeposu _subeler;
    private readonly IKullaniciDeposu _kullanicilar;
    private readonly IParolaHasher _hasher;
    private readonly IIsBirimi _isBirimi;

    public KurulumServisi(ISubeDeposu subeler, IKullaniciDeposu kullanicilar, IParolaHasher hasher, IIsBirimi isBirimi)
    {
        _subeler = subeler;
        _kullanicilar = kullanicilar;
        _hasher = hasher;
        _isBirimi = isBirimi;
    }

    /// <summary>Kurulmuş şubenin kimliği; şube yoksa program kuruluma gider.</summary>
    public async Task<Guid?> KurulduSubeIdAsync() => (await _subeler.IlkAsync())?.Id;

    /// <summary>İşletmeyi ve ilk kullanıcıyı (patron) kurar; patron girişte adıyla girer. Şubenin kimliğini döner.</summary>
    public async Task<Guid> KurAsync(string isletmeAdi, string ad, string pin)
    {
        var sube = new Sube(isletmeAdi);
        // The patron's name is also used as the user name. The account gets the Yonetici role, and
        // then PatronYap marks it as patron.
        var patron = Kullanici.Olustur(sube.Id, ad, ad, RolTuru.Yonetici, pin, _hasher);
        patron.PatronYap();
        await _subeler.EkleAsync(sube);
        await _kullanicilar.EkleAsync(patron);
        // The branch and the patron are committed by a single KaydetAsync after both are added.
        await _isBirimi.KaydetAsync();
        return sube.Id;
    }
}
