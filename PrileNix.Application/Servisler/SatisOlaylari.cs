/*
 * Reacts to sales domain events. A closed order subtracts its consumption from stock, records its
 * payments on the branch's open shift and frees its table. A cancelled order frees its table, a
 * refund can put consumption back into stock, and low or depleted stock adds a notification for
 * the branch. None of the handlers saves anything: they change entities loaded through
 * repositories or add notifications. The existing comment says the unit of work runs them in the
 * same scope before saving, so their changes are committed together with the change that raised
 * the event. The handlers share no state beyond their injected repositories.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Bildirimler;
using PrileNix.Domain.Satis;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Servisler;

// Satışın alan olaylarına uygulamanın tepkileri; EfIsBirimi kayıttan önce aynı kapsamda çağırır.

/// <summary>Ödenen siparişin sarfiyatı stoktan düşer.</summary>
public sealed class SatisStokIsleyicisi : IOlayIsleyici<SiparisKapatildi>
{
    private readonly IStokDeposu _stoklar;

    public SatisStokIsleyicisi(IStokDeposu stoklar) => _stoklar = stoklar;

    public async Task IsleAsync(SiparisKapatildi olay, CancellationToken ct = default)
    {
        // Stock items are fetched in one batch. A consumption line whose item is missing from the
        // returned dictionary is skipped rather than failing the close. Each line gets its own Dus
        // call, stamped with the event's time rather than the current time.
        var stoklar = await _stoklar.GetirAsync(olay.Sarfiyat.Select(d => d.StokKalemiId), ct);
        foreach (var dusum in olay.Sarfiyat)
            if (stoklar.TryGetValue(dusum.StokKalemiId, out var stok))
                stok.Dus(dusum.Miktar, olay.OccurredAt);
    }
}

/// <summary>İade edilen kalemlerin sarfiyatı stoğa döner; iadenin tutarını vardiya, iade oluşurken yazar.</summary>
public sealed class IadeStokIsleyicisi : IOlayIsleyici<IadeYapildi>
{
    private readonly IStokDeposu _stoklar;

    public IadeStokIsleyicisi(IStokDeposu stoklar) => _stoklar = stoklar;

    public async Task IsleAsync(IadeYapildi olay, CancellationToken ct = default)
    {
        // A refund that did not ask for stock to be returned changes nothing here.
        if (!olay.StokaGeriEkle) return;
        // Returned quantities are grouped by stock item, so each item gets one Ekle call with the
        // summed amount. For example, two refunded lines that each return 0.2 of the same milk
        // item produce a single Ekle(0.4).
        var geriler = olay.Kalemler.SelectMany(k => k.GeriEklenecek).GroupBy(d => d.StokKalemiId).ToList();
        var stoklar = await _stoklar.GetirAsync(geriler.Select(g => g.Key), ct);
        foreach (var g in geriler)
            if (stoklar.TryGetValue(g.Key, out var stok))
                stok.Ekle(g.Sum(d => d.Miktar), olay.OccurredAt);
    }
}

/// <summary>Satış, şubenin açık vardiyasına ödeme tipleriyle yazılır (parayı o kasa aldı).</summary>
public sealed class SatisVardiyaIsleyicisi : IOlayIsleyici<SiparisKapatildi>
{
    private readonly IVardiyaDeposu _vardiyalar;

    public SatisVardiyaIsleyicisi(IVardiyaDeposu vardiyalar) => _vardiyalar = vardiyalar;

    /// <summary>
    /// The open shift is looked up by the order's branch, not by the shift the order was opened on.
    /// The payments therefore land on whichever shift is open at close time.
    /// </summary>
    public async Task IsleAsync(SiparisKapatildi olay, CancellationToken ct = default)
        => (await _vardiyalar.AcikVardiyaGerekliAsync(olay.SubeId, ct)).SatisKaydet(olay.Odemeler);
}

/// <summary>Ödenen ya da iptal edilen masa siparişi masasını boşaltır.</summary>
public sealed class SatisMasaIsleyicisi : IOlayIsleyici<SiparisKapatildi>, IOlayIsleyici<SiparisIptalEdildi>
{
    private readonly IMasaDeposu _masalar;
    private readonly ISiparisDeposu _siparisler;

    public SatisMasaIsleyicisi(IMasaDeposu masalar, ISiparisDeposu siparisler)
    {
        _masalar = masalar;
        _siparisler = siparisler;
    }

    public Task IsleAsync(SiparisKapatildi olay, CancellationToken ct = default) => BosaltAsync(olay.MasaId, olay.SiparisId, ct);

    /// <summary>
    /// The cancel event carries only the order id, so the order is reloaded to find its table. If
    /// the order is missing, the table id is null and BosaltAsync returns without doing anything.
    /// </summary>
    public async Task IsleAsync(SiparisIptalEdildi olay, CancellationToken ct = default)
        => await BosaltAsync((await _siparisler.GetirAsync(olay.SiparisId, ct))?.MasaId, olay.SiparisId, ct);

    private async Task BosaltAsync(Guid? masaId, Guid siparisId, CancellationToken ct)
    {
        if (masaId is null) return;
        var masa = await _masalar.GetirAsync(masaId.Value, ct);
        // The table is freed only if it still points at this order, so a table already reopened
        // for another order is left alone. A missing table compares as null and is skipped too.
        if (masa?.AktifSiparisId == siparisId)
            masa.Bosalt();
    }
}

/// <summary>Kritik seviyeye inen ve tükenen stok şubeye bildirim bırakır.</summary>
public sealed class StokBildirimIsleyicisi : IOlayIsleyici<KritikStokaDustu>, IOlayIsleyici<StokTukendi>
{
    private readonly IStokDeposu _stoklar;
    private readonly IBildirimDeposu _bildirimler;

    public StokBildirimIsleyicisi(IStokDeposu stoklar, IBildirimDeposu bildirimler)
    {
        _stoklar = stoklar;
        _bildirimler = bildirimler;
    }

    /// <summary>
    /// The title uses the name carried by the event. The message is built from the loaded stock
    /// item's name and unit, with the remaining quantity and the threshold formatted by BirimMetni.
    /// </summary>
    public Task IsleAsync(KritikStokaDustu olay, CancellationToken ct = default)
        => BildirAsync(olay.StokKalemiId, BildirimTuru.KritikStok, BildirimOnemi.Uyari, $"Kritik stok: {olay.Ad}",
            s => $"{s.Ad} kritik seviyeye indi: kalan {BirimMetni.Yaz(olay.Miktar, s.Birim)} (kritik seviye {BirimMetni.Yaz(olay.KritikSeviye, s.Birim)}).",
            olay.OccurredAt, ct);

    public Task IsleAsync(StokTukendi olay, CancellationToken ct = default)
        => BildirAsync(olay.StokKalemiId, BildirimTuru.StokTukendi, BildirimOnemi.Kritik, $"Stok tükendi: {olay.Ad}",
            s => $"{s.Ad} stokta kalmadı.", olay.OccurredAt, ct);

    private async Task BildirAsync(Guid stokId, BildirimTuru tur, BildirimOnemi onem, string baslik,
        Func<StokKalemi, string> mesaj, DateTimeOffset zaman, CancellationToken ct)
    {
        // If the stock item cannot be loaded, no notification is added. The notification's branch
        // comes from the stock item, not from the event.
        if (await _stoklar.GetirAsync(stokId, ct) is { } stok)
            await _bildirimler.EkleAsync(Bildirim.Olustur(stok.SubeId, tur, onem, baslik, mesaj(stok), zaman), ct);
    }
}
