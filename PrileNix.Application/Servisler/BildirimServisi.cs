/*
 * Lists a branch's most recent notifications as display rows and marks them read. Each change is
 * saved through the unit of work.
 */
using PrileNix.Application.Depolar;
using PrileNix.Application.Ortak;
using PrileNix.Domain.Bildirimler;

namespace PrileNix.Application.Servisler;

/// <summary>
/// A read-only row shown on the notifications screen.
/// </summary>
public sealed record BildirimSatiri(Guid Id, BildirimOnemi Onem, string Baslik, string Mesaj, DateTimeOffset Zaman, bool Okundu);

public sealed class BildirimServisi
{
    // Ekranda gösterilen son bildirim sayısı.
    private const int Adet = 100;

    private readonly IBildirimDeposu _bildirimler;
    private readonly IIsBirimi _isBirimi;

    public BildirimServisi(IBildirimDeposu bildirimler, IIsBirimi isBirimi)
    {
        _bildirimler = bildirimler;
        _isBirimi = isBirimi;
    }

    public async Task<IReadOnlyList<BildirimSatiri>> SonlarAsync(Guid subeId) =>
        (await _bildirimler.SonlarAsync(subeId, Adet))
            .Select(b => new BildirimSatiri(b.Id, b.Onem, b.Baslik, b.Mesaj, b.Zaman, b.Okundu)).ToList();

    public async Task OkunduAsync(Guid bildirimId)
    {
        // An unknown id raises a user-facing error before anything is changed.
        var bildirim = await _bildirimler.GetirAsync(bildirimId)
            ?? throw new UygulamaHatasi("Bildirim bulunamadı.");
        bildirim.OkunduIsaretle();
        await _isBirimi.KaydetAsync();
    }

    public async Task TumunuOkunduAsync(Guid subeId)
    {
        // Only the latest Adet notifications, the same ones the screen lists, are marked. Older
        // unread ones stay as they are.
        foreach (var bildirim in await _bildirimler.SonlarAsync(subeId, Adet))
            bildirim.OkunduIsaretle();
        await _isBirimi.KaydetAsync();
    }
}
