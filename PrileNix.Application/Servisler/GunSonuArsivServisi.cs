/*
 * Reads the end-of-day archive of one branch and never saves anything. ListeAsync turns every
 * Vardiya that has a Rapor and a KapanisZamani inside a GunAraligi into a summary row, newest
 * first. DetayAsync builds the printable GunSonuDetayi for one such Vardiya. Both methods fall
 * back to an empty string when a name cannot be found.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Kapanmış günlerin raporları.</summary>
public sealed class GunSonuArsivServisi
{
    private readonly IVardiyaDeposu _vardiyalar;
    private readonly IKullaniciDeposu _kullanicilar;
    private readonly ISubeDeposu _subeler;

    public GunSonuArsivServisi(IVardiyaDeposu vardiyalar, IKullaniciDeposu kullanicilar, ISubeDeposu subeler)
    {
        _vardiyalar = vardiyalar;
        _kullanicilar = kullanicilar;
        _subeler = subeler;
    }

    /// <summary>Dönemde kapanmış günler, son kapanan önce.</summary>
    public async Task<IReadOnlyList<GunSonuOzeti>> ListeAsync(Guid subeId, DateOnly bas, DateOnly bit)
    {
        var aralik = new GunAraligi(bas, bit);
        // The name map is built once per call, so each row finds its KasiyerId without another
        // query. ToDictionary throws if the store returns two users with the same Id.
        var adlar = (await _kullanicilar.TumuAsync(subeId)).ToDictionary(k => k.Id, k => k.Ad);
        return [.. (await _vardiyalar.KapaliVardiyalarAsync(subeId))
            .Where(v => v is { Rapor: not null, KapanisZamani: { } k } && aralik.Icinde(k))
            .OrderByDescending(v => v.KapanisZamani)
            .Select(v => new GunSonuOzeti(v.Id, v.AcilisZamani, v.KapanisZamani!.Value, adlar.GetValueOrDefault(v.KasiyerId) ?? "",
                v.SatisAdedi, v.ToplamSatis, v.Rapor!.ToplamFark))];
    }

    public async Task<GunSonuDetayi> DetayAsync(Guid subeId, Guid vardiyaId)
    {
        var v = await _vardiyalar.GetirAsync(vardiyaId);
        // A missing Vardiya, one still open (no Rapor or no KapanisZamani) and one from another
        // branch all throw the same message, so the caller cannot tell these cases apart.
        if (v is not { Rapor: not null, KapanisZamani: { } kapanis } || v.SubeId != subeId)
            throw new UygulamaHatasi("Bu günün gün sonu raporu bulunamadı.");
        var kasiyer = await _kullanicilar.GetirAsync(v.KasiyerId);
        var sube = await _subeler.IlkAsync();
        // GunSonuSonucu.Olustur cannot fail here, because the check above already proved that
        // Rapor is not null.
        return new GunSonuDetayi(GunSonuSonucu.Olustur(v), sube?.Ad ?? "", kasiyer?.Ad ?? "", v.AcilisZamani, kapanis,
            v.AcilisNakdi, v.SatisAdedi, v.ToplamSatis, v.ToplamIade, v.NakitHareketleri);
    }
}
