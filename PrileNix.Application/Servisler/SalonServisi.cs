/*
 * Serves the table plan of a branch and the table actions built on it: adding halls and tables,
 * moving an open order to another table, and asking for the bill. The plan is read halls first,
 * then all their tables in one query, grouped per hall in memory. Each change is committed through
 * the unit of work before returning.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Salonlar;

namespace PrileNix.Application.Servisler;

/// <summary>Masa planındaki salon; masaları ada göre.</summary>
public sealed record SalonSatiri(Guid Id, string Ad, IReadOnlyList<MasaSatiri> Masalar);

/// <summary>Masa ve durumu; doluysa açık adisyonu.</summary>
public sealed record MasaSatiri(Guid Id, string Ad, MasaDurumu Durum, Guid? SiparisId)
{
    public bool Bos => Durum == MasaDurumu.Bos;

    /// <summary>
    /// Any status other than Bos and HesapIstendi is shown as "Dolu".
    /// </summary>
    public string DurumMetni => Durum switch
    {
        MasaDurumu.Bos => "Boş",
        MasaDurumu.HesapIstendi => "Hesap istendi",
        _ => "Dolu"
    };
}

/// <summary>Masalı servisin salon ve masa planı.</summary>
public sealed class SalonServisi
{
    private readonly ISalonDeposu _salonlar;
    private readonly ISiparisDeposu _siparisler;
    private readonly IIsBirimi _isBirimi;

    public SalonServisi(ISalonDeposu salonlar, ISiparisDeposu siparisler, IIsBirimi isBirimi)
    {
        _salonlar = salonlar;
        _siparisler = siparisler;
        _isBirimi = isBirimi;
    }

    public async Task<IReadOnlyList<SalonSatiri>> MasaPlaniAsync(Guid subeId)
    {
        var salonlar = await _salonlar.TumuAsync(subeId);
        // One query for the tables of all halls; they are then split per hall in the order the
        // repository returns them.
        var masalar = await _salonlar.MasalarAsync([.. salonlar.Select(s => s.Id)]);
        return [.. salonlar.Select(s => new SalonSatiri(s.Id, s.Ad,
            [.. masalar.Where(m => m.SalonId == s.Id).Select(m => new MasaSatiri(m.Id, m.Ad, m.Durum, m.AktifSiparisId))]))];
    }

    /// <summary>Yeni salon planın sonuna eklenir.</summary>
    public async Task SalonEkleAsync(Guid subeId, string ad)
    {
        // The current hall count is the new hall's position, so with 3 halls it gets 3 and goes
        // last.
        var salon = Salon.Olustur(subeId, ad, (await _salonlar.TumuAsync(subeId)).Count);
        await _salonlar.EkleAsync(salon);
        await _isBirimi.KaydetAsync();
    }

    public async Task MasaEkleAsync(Guid salonId, string ad)
    {
        var masa = Masa.Olustur(salonId, ad);
        await _salonlar.MasaEkleAsync(masa);
        await _isBirimi.KaydetAsync();
    }

    /// <summary>Masanın açık adisyonunu boş masaya taşır.</summary>
    public async Task TasiAsync(Guid kaynakId, Guid hedefId, Guid siparisId)
    {
        // The order is looked up first, then the source and target tables; whichever is missing
        // first throws.
        var siparis = await _siparisler.GetirAsync(siparisId) ?? throw new UygulamaHatasi("Sipariş bulunamadı.");
        MasaServisi.Tasi(await MasaAsync(kaynakId), await MasaAsync(hedefId), siparis);
        await _isBirimi.KaydetAsync();
    }

    public async Task HesapIsteAsync(Guid masaId)
    {
        (await MasaAsync(masaId)).HesapIste();
        await _isBirimi.KaydetAsync();
    }

    /// <summary>
    /// Shared lookup that turns a missing table into a user-facing error.
    /// </summary>
    private async Task<Masa> MasaAsync(Guid id) => await _salonlar.MasaGetirAsync(id) ?? throw new UygulamaHatasi("Masa bulunamadı.");
}
