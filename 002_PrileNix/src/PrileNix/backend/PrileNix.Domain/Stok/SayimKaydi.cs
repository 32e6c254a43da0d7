using PrileNix.Domain.Ortak;
using PrileNix.Domain.Katalog;

namespace PrileNix.Domain.Stok;

/// <summary>
/// Sayım kaydı: kimin sayımı, sistemdeki ↔ sayılan ↔ fark.
/// Tarihçe saklanır ki "neden stok değişti" sorulduğunda cevap olsun.
/// </summary>
public sealed class SayimKaydi : AggregateRoot
{
    private SayimKaydi() { StokAdi = ""; }

    public Guid SubeId { get; private set; }
    public Guid StokKalemiId { get; private set; }
    public string StokAdi { get; private set; }
    public Birim Birim { get; private set; }
    public decimal Sistem { get; private set; }    // sayım anındaki kayıt
    public decimal Sayilan { get; private set; }   // gerçek
    public decimal Fark { get; private set; }      // bilerek: işaretli — + fazla, - açık
    public string? Kisi { get; private set; }
    public DateTimeOffset Zaman { get; private set; }

    public static SayimKaydi Olustur(
        StokKalemi stok, decimal sistem, decimal sayilan, string? kisi, DateTimeOffset zaman)
        => new()
        {
            SubeId = stok.SubeId,
            StokKalemiId = stok.Id,
            StokAdi = stok.Ad,
            Birim = stok.Birim,
            Sistem = sistem,
            Sayilan = sayilan,
            Fark = sayilan - sistem,
            Kisi = string.IsNullOrWhiteSpace(kisi) ? null : kisi.Trim(),
            Zaman = zaman,
        };
}
