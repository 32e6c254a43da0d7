/*
 * Serves the raw-materials screen. ListeAsync filters the branch's stock in memory by active
 * state, category and a name search that ignores case. KaydetAsync loads an existing item, or
 * creates one through YeniAsync. It then applies the form's name, price, critical level, category
 * and active flag, and commits once.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

public sealed record HammaddeSatiri(
    Guid Id, string Ad, Guid? KategoriId, Birim Birim, Para AlisFiyati, decimal KritikSeviye, string MiktarMetni, bool Aktif);

/// <summary>Hammadde formu; BaslangicMiktari yalnız yeni kayıtta kullanılır.</summary>
public sealed record HammaddeGirdisi(
    Guid? Id, string Ad, Guid? KategoriId, Birim Birim, Para AlisFiyati, decimal KritikSeviye, decimal BaslangicMiktari, bool Aktif);

/// <summary>Hammaddeler ekranı: alış fiyatı, kritik seviye, kategori ve aktiflik.</summary>
public sealed class HammaddeServisi
{
    private readonly IStokDeposu _stoklar;
    private readonly IIsBirimi _isBirimi;

    public HammaddeServisi(IStokDeposu stoklar, IIsBirimi isBirimi)
    {
        _stoklar = stoklar;
        _isBirimi = isBirimi;
    }

    /// <summary>Ada göre arar; kategori null ise hepsi; pasifler yalnız istenirse.</summary>
    public async Task<IReadOnlyList<HammaddeSatiri>> ListeAsync(Guid subeId, string ara, Guid? kategoriId, bool pasifleriGoster)
    {
        // A null search becomes an empty string. Contains with an empty string matches every name,
        // so an empty search filters nothing out.
        var q = (ara ?? "").Trim();
        return [.. (await _stoklar.TumuAsync(subeId))
            .Where(s => (pasifleriGoster || s.Aktif) && (kategoriId is null || s.KategoriId == kategoriId)
                && s.Ad.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .Select(s => new HammaddeSatiri(s.Id, s.Ad, s.KategoriId, s.Birim, s.AlisFiyati, s.KritikSeviye,
                BirimMetni.Yaz(s.Miktar, s.Birim), s.Aktif))];
    }

    public async Task<Guid> KaydetAsync(Guid subeId, HammaddeGirdisi girdi)
    {
        var g = girdi;
        // Only a new item receives BaslangicMiktari through YeniAsync. For an existing item that
        // field is ignored and the stored quantity stays as it is.
        var stok = g.Id is { } id
            ? await _stoklar.BulAsync(id)
            : await _stoklar.YeniAsync(subeId, g.Ad, g.Birim, g.BaslangicMiktari, g.KritikSeviye, g.AlisFiyati);
        // Birim sabittir: reçeteler, ekstralar ve geçmiş hareketler bu birimle tutulur.
        if (stok.Birim != g.Birim)
            throw new UygulamaHatasi($"{stok.Ad} malzemesinin birimi değiştirilemez. Başka birimle tutmak için yeni hammadde açın.");
        // Duzenle also runs right after creation, applying again the same name, price and critical
        // level that YeniAsync received.
        stok.Duzenle(g.Ad, g.AlisFiyati, g.KritikSeviye);
        stok.KategoriAta(g.KategoriId);
        // The active flag is always set explicitly, so a form with Aktif false makes even a newly
        // created item passive.
        if (g.Aktif) stok.AktifYap(); else stok.PasifYap();
        await _isBirimi.KaydetAsync();
        return stok.Id;
    }
}
