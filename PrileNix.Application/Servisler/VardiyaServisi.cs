/*
 * Shift lifecycle for a branch: opening with starting cash, cash movements, an end-of-day preview
 * and closing with counted amounts. Every method except AcikVardiyaAsync, SonDevirAsync and
 * AcAsync works on the branch's open shift through AcikVardiyaGerekliAsync. AcAsync instead
 * requires that no shift is open. Methods that change data save once through the unit of work,
 * while the Vardiya entity does the bookkeeping.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

/// <summary>Vardiya açılışı, kasa hareketleri ve gün sonu kapanışı.</summary>
public sealed class VardiyaServisi
{
    private readonly IVardiyaDeposu _vardiyalar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public VardiyaServisi(IVardiyaDeposu vardiyalar, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _vardiyalar = vardiyalar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    public Task<Vardiya?> AcikVardiyaAsync(Guid subeId) => _vardiyalar.AcikVardiyaAsync(subeId);

    /// <summary>Son kapanan vardiyadan çekmecede kalan nakit; hiç kapanan yoksa null.</summary>
    public async Task<Para?> SonDevirAsync(Guid subeId)
        => (await _vardiyalar.KapaliVardiyalarAsync(subeId)).MaxBy(v => v.KapanisZamani)?.Rapor?.Devir;

    public async Task AcAsync(Guid subeId, Guid kasiyerId, Para acilisNakdi)
    {
        // A branch can have only one open shift, and this is checked before a new one is added.
        if (await _vardiyalar.AcikVardiyaAsync(subeId) is not null)
            throw new UygulamaHatasi("Zaten açık bir vardiya var.");
        await _vardiyalar.EkleAsync(Vardiya.Ac(subeId, kasiyerId, acilisNakdi, _zaman.Simdi));
        await _isBirimi.KaydetAsync();
    }

    public async Task<GunSonuOnizleme> GunSonuOnizlemeAsync(Guid subeId)
    {
        var v = await _vardiyalar.AcikVardiyaGerekliAsync(subeId);
        // One preview line per payment type, pairing the system amount with that type's display
        // name.
        return new GunSonuOnizleme(v.AcilisNakdi,
            [.. v.SistemTutarlari().Select(t => new GunSonuOnizlemeSatiri(t.Key, OdemeAdlari.Ad(t.Key), t.Value))],
            v.SatisAdedi, v.ToplamSatis, v.ToplamIade);
    }

    public async Task NakitHareketiAsync(Guid subeId, NakitHareketTuru tur, Para tutar, string? sebep, string? aciklama, Guid kullaniciId)
    {
        var v = await _vardiyalar.AcikVardiyaGerekliAsync(subeId);
        var simdi = _zaman.Simdi;
        // The switch is used only for the calls it makes, and an unknown movement type throws
        // before anything is saved. Only Giris and Cikis take a reason; AraKasa takes just the
        // description.
        _ = tur switch
        {
            NakitHareketTuru.Giris => v.NakitGirisi(tutar, sebep, aciklama, kullaniciId, simdi),
            NakitHareketTuru.Cikis => v.NakitCikisi(tutar, sebep, aciklama, kullaniciId, simdi),
            NakitHareketTuru.AraKasa => v.AraKasa(tutar, aciklama, kullaniciId, simdi),
            _ => throw new UygulamaHatasi("Bilinmeyen kasa hareketi.")
        };
        await _isBirimi.KaydetAsync();
    }

    /// <summary>Sayılan tutarlarla vardiyayı kapatır; hesaba aktarılmayan nakit ertesi güne devreder.</summary>
    public async Task<GunSonuSonucu> GunSonuKapatAsync(Guid subeId, IReadOnlyDictionary<string, Para> sayilan, Para hesabaAktarilan)
    {
        var v = await _vardiyalar.AcikVardiyaGerekliAsync(subeId);
        // The counted amounts are keyed by payment type name. hesabaAktarilan is the part moved to
        // the account, and the summary says the rest carries over.
        v.Kapat(sayilan, _zaman.Simdi, hesabaAktarilan);
        await _isBirimi.KaydetAsync();
        return GunSonuSonucu.Olustur(v);
    }
}
