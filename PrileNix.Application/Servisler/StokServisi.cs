/*
 * Applies a batch stock count. For each counted item it captures the current system quantity, sets
 * the item to the counted amount through SayimUygula, adds a count record and builds a result row.
 * All the changes are saved by one KaydetAsync at the end, and every row shares the same
 * timestamp.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Servisler;

public sealed record SayimGirdisi(Guid StokKalemiId, decimal Sayilan);

/// <summary>Bir malzemenin sayım sonucu; Fark işaretli: + fazla, − eksik.</summary>
public sealed record SayimSonucu(Guid StokKalemiId, string StokAdi, Birim Birim, decimal Sistem, decimal Sayilan, decimal Fark)
{
    /// <summary>
    /// True only when the count matches the system quantity exactly.
    /// </summary>
    public bool Tutuyor => Fark == 0;
    public bool Eksik => Fark < 0;
}

/// <summary>Stok sayımı: sistemdeki miktar sayılana çekilir, her satır tarihçeye yazılır.</summary>
public sealed class StokServisi
{
    private readonly IStokDeposu _stoklar;
    private readonly ISayimDeposu _sayimlar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public StokServisi(IStokDeposu stoklar, ISayimDeposu sayimlar, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _stoklar = stoklar;
        _sayimlar = sayimlar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    public async Task<IReadOnlyList<SayimSonucu>> TopluSayimAsync(IReadOnlyList<SayimGirdisi> girdiler, string? kisi)
    {
        // Items are loaded in one batch. An id that is not found throws inside the loop before
        // KaydetAsync, so this call commits nothing from the batch.
        var stoklar = await _stoklar.GetirAsync(girdiler.Select(g => g.StokKalemiId));
        var simdi = _zaman.Simdi;
        var sonuclar = new List<SayimSonucu>();
        foreach (var g in girdiler)
        {
            var stok = stoklar.GetValueOrDefault(g.StokKalemiId) ?? throw new UygulamaHatasi("Sayılan bir malzeme bulunamadı.");
            // The system quantity is read before SayimUygula changes it. The difference is
            // whatever SayimUygula returns and is not recalculated here.
            var sistem = stok.Miktar;
            var fark = stok.SayimUygula(g.Sayilan, simdi);
            await _sayimlar.EkleAsync(SayimKaydi.Olustur(stok, sistem, g.Sayilan, kisi, simdi));
            sonuclar.Add(new SayimSonucu(stok.Id, stok.Ad, stok.Birim, sistem, g.Sayilan, fark));
        }
        await _isBirimi.KaydetAsync();
        return sonuclar;
    }
}
