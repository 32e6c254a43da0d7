/*
 * Handles sign-in, unlocking a locked till and PIN changes. Sign-in and unlock check the PIN
 * through PinleGirAsync, which saves the attempt before it reports a failure. Both return a
 * KullaniciOzeti built from the user and the role's screen permissions, read through
 * YetkiAyarServisi.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kimlik;

namespace PrileNix.Application.Servisler;

public sealed class KimlikServisi
{
    /// <summary>
    /// The same message covers an unknown user name and a wrong PIN, so it does not reveal which
    /// check failed.
    /// </summary>
    private const string GirisHatasi = "Kullanıcı adı ya da PIN yanlış.";

    private readonly IKullaniciDeposu _kullanicilar;
    private readonly IParolaHasher _hasher;
    private readonly IZamanSaglayici _zaman;
    private readonly IAyarDeposu _ayarlar;
    private readonly IIsBirimi _isBirimi;

    public KimlikServisi(IKullaniciDeposu kullanicilar, IParolaHasher hasher, IZamanSaglayici zaman, IAyarDeposu ayarlar,
        IIsBirimi isBirimi)
    {
        _kullanicilar = kullanicilar;
        _hasher = hasher;
        _zaman = zaman;
        _ayarlar = ayarlar;
        _isBirimi = isBirimi;
    }

    /// <summary>Ozet oturumun kullanıcısıdır: ekran yetkileri rolün şubede kayıtlı ekranlarıyla birlikte.</summary>
    public sealed record GirisSonucu(Kullanici Kullanici, bool PinDegismeli, KullaniciOzeti Ozet);

    public async Task<GirisSonucu> GirisYapAsync(Guid subeId, string kullaniciAdi, string pin)
    {
        // Kullanıcı adları küçük harfle saklanır.
        var kullanici = await _kullanicilar.KullaniciAdiylaGetirAsync(subeId, kullaniciAdi.Trim().ToLowerInvariant())
            ?? throw new UygulamaHatasi(GirisHatasi);
        // PinDegismeli is read after the attempt is saved, so it reflects the user's state after
        // sign-in.
        await PinleGirAsync(kullanici, pin, GirisHatasi);
        return new GirisSonucu(kullanici, kullanici.PinDegismeli, await OzetAsync(subeId, kullanici));
    }

    /// <summary>
    /// Kilitli kasayı açan kullanıcı: patronun PIN'i her kilidi açar; değilse kilitleyenin PIN'i
    /// girişteki gibi denenir, yanlışı sayılır.
    /// </summary>
    public async Task<KullaniciOzeti> KilitAcAsync(Guid subeId, Guid? kilitleyenId, string pin)
    {
        // The first active user marked Patron is taken. When there is none, the patron shortcut is
        // skipped.
        var patron = (await _kullanicilar.AktifKullanicilarAsync(subeId)).FirstOrDefault(k => k.Patron);
        // When the patron is also the one who locked the till, this shortcut is skipped. The PIN
        // then goes through PinleGirAsync below and the attempt is counted.
        if (patron is not null && patron.Id != kilitleyenId && patron.PinDogruMu(pin, _hasher, _zaman.Simdi))
            return await OzetAsync(subeId, patron);
        // With no kilitleyenId the patron counts as the locker. If there is no patron either, this
        // throws.
        var kilitleyen = (kilitleyenId is { } id ? await _kullanicilar.GetirAsync(id) : patron)
            ?? throw new UygulamaHatasi("Kullanıcı bulunamadı.");
        await PinleGirAsync(kilitleyen, pin, "PIN yanlış.");
        return await OzetAsync(subeId, kilitleyen);
    }

    public async Task PinDegistirAsync(Guid kullaniciId, string eskiPin, string yeniPin)
    {
        var kullanici = await _kullanicilar.GetirAsync(kullaniciId)
            ?? throw new UygulamaHatasi("Kullanıcı bulunamadı.");
        // PinDegistir receives the old PIN and the hasher. If it throws, KaydetAsync is not
        // reached and nothing is saved.
        kullanici.PinDegistir(eskiPin, yeniPin, _hasher);
        await _isBirimi.KaydetAsync();
    }

    private async Task<KullaniciOzeti> OzetAsync(Guid subeId, Kullanici kullanici) =>
        KullaniciOzeti.Olustur(kullanici, await YetkiAyarServisi.RolYetkileriOkuAsync(_ayarlar, subeId, kullanici.Rol));

    private async Task PinleGirAsync(Kullanici kullanici, string pin, string hata)
    {
        var dogru = kullanici.PinIleGirisYap(pin, _hasher, _zaman.Simdi);
        // Yanlış denemeler de kaydedilir ki kilit sayacı ilerlesin.
        await _isBirimi.KaydetAsync();
        if (!dogru) throw new UygulamaHatasi(hata);
    }
}
