/*
 * Shared helpers imported with using static by every domain test. Orders, Latte lines and payments
 * all use the same clock and milk id. Hata turns an expected DomainException into its message, so
 * tests compare the exact text.
 */
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Tests.Domain;

/// <summary>Domain testlerinin ortak kurgusu: sabit saat, örnek adisyon ve hata mesajı yakalama.</summary>
internal static class Ornek
{
    public static readonly DateTimeOffset T0 = new(2025, 3, 3, 10, 0, 0, TimeSpan.FromHours(3));
    /// <summary>
    /// One milk id for every Latte line, so consumption from different lines adds up into a single
    /// entry.
    /// </summary>
    public static readonly Guid Sut = Guid.NewGuid();

    public static Para TL(decimal tutar) => Para.TL(tutar);

    /// <summary>
    /// Self-service channel, so no table has to be chosen.
    /// </summary>
    public static Siparis Adisyon() =>
        Siparis.Ac(Guid.NewGuid(), 1, SatisKanali.SelfServis, Guid.NewGuid(), Guid.NewGuid(), T0);

    /// <summary>Adedi başına 100 ml süt harcayan "Latte" kalemi.</summary>
    public static SiparisKalemi Kalem(this Siparis s, decimal fiyat, int adet = 1) =>
        s.KalemEkle(Guid.NewGuid(), "Latte", Guid.NewGuid(), TL(fiyat), adet, [new StokDusumu(Sut, 100m * adet, Birim.Mililitre)]);

    /// <summary>
    /// Payments get an empty alt type and are dated at T0.
    /// </summary>
    public static Odeme Ode(this Siparis s, decimal tutar, OdemeTipi tip = OdemeTipi.Nakit) =>
        s.OdemeEkle(tip, "", TL(tutar), T0);

    public static string Hata(Action islem) => Assert.Throws<DomainException>(islem).Message;
}
