/*
 * Stock management operations: listing a branch's active stock items, creating a new item and
 * entering a purchase invoice. Invoice entry builds the Fatura with every input line. It
 * optionally approves the invoice through FaturaServisi against the loaded stock items, then adds
 * it and saves once. Stock changes from the approval are therefore committed together with the
 * invoice.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Servisler;

public sealed record FaturaKalemiGirdisi(Guid StokKalemiId, decimal Miktar, Para BirimFiyat);

/// <summary>Stok listesi, yeni stok kalemi ve alış faturası.</summary>
public sealed class StokYonetimServisi
{
    private readonly IStokDeposu _stoklar;
    private readonly IFaturaDeposu _faturalar;
    private readonly IZamanSaglayici _zaman;
    private readonly IIsBirimi _isBirimi;

    public StokYonetimServisi(IStokDeposu stoklar, IFaturaDeposu faturalar, IZamanSaglayici zaman, IIsBirimi isBirimi)
    {
        _stoklar = stoklar;
        _faturalar = faturalar;
        _zaman = zaman;
        _isBirimi = isBirimi;
    }

    /// <summary>Şubenin aktif stok kalemleri, ada göre; pasifler yalnız hammadde ekranında görünür.</summary>
    public async Task<IReadOnlyList<StokOzeti>> ListeAsync(Guid subeId, CancellationToken ct = default)
        => [.. (await _stoklar.TumuAsync(subeId, ct)).Where(s => s.Aktif).Select(StokOzeti.Olustur)];

    public async Task<Guid> EkleAsync(Guid subeId, string ad, Birim birim, decimal baslangicMiktari, decimal kritikSeviye, Para alisFiyati)
    {
        // The repository creates the item, and the save that follows comes before the id is
        // returned to the caller.
        var kalem = await _stoklar.YeniAsync(subeId, ad, birim, baslangicMiktari, kritikSeviye, alisFiyati);
        await _isBirimi.KaydetAsync();
        return kalem.Id;
    }

    /// <summary>Alış faturasını kaydeder; onaylanırsa kalemler stoğa girer ve alış fiyatları güncellenir.</summary>
    public async Task<Guid> FaturaGirAsync(Guid subeId, string faturaNo, string tedarikci, DateOnly tarih,
        IReadOnlyList<FaturaKalemiGirdisi> kalemler, bool onayla, CancellationToken ct = default)
    {
        var fatura = Fatura.Olustur(subeId, faturaNo, tedarikci, tarih);
        foreach (var k in kalemler)
            fatura.KalemEkle(k.StokKalemiId, k.Miktar, k.BirimFiyat);
        // Without approval the invoice is stored but stock is untouched, and stock items are
        // loaded only when approval is requested.
        if (onayla)
        {
            var stoklar = await _stoklar.GetirAsync(kalemler.Select(k => k.StokKalemiId), ct);
            // Approval is stamped with the current clock time, not the invoice date given as
            // tarih.
            FaturaServisi.Onayla(fatura, stoklar, _zaman.Simdi);
        }
        await _faturalar.EkleAsync(fatura, ct);
        await _isBirimi.KaydetAsync(ct);
        return fatura.Id;
    }
}
