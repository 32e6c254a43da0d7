/*
 * Tests how StokKalemi quantity changes and which events they raise: reaching the critical level,
 * falling to zero or below, coming back above zero, counts turned into additions or deductions,
 * and rejected zero or negative input. Each event fires when its threshold is crossed, not on
 * every change beyond it.
 */
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Stok;
using static PrileNix.Tests.Domain.Ornek;

namespace PrileNix.Tests.Domain;

public sealed class StokKalemiTestleri
{
    /// <summary>
    /// Milk in ml. The last two arguments are the starting quantity and the critical level.
    /// </summary>
    private static StokKalemi Stok(decimal miktar, decimal kritik) => new(Guid.NewGuid(), "Süt", Birim.Mililitre, miktar, kritik);

    [Fact]
    public void Kritik_seviyeye_inildigi_an_bir_kez_olay_cikar()
    {
        var s = Stok(10, 3);
        s.Dus(5, T0);
        Assert.Empty(s.DomainEvents);

        // 10 to 5 stays above 3, so no event. 5 to 3 reaches the level and raises KritikStokaDustu
        // with quantity 3 and level 3.
        s.Dus(2, T0);
        var olay = Assert.IsType<KritikStokaDustu>(Assert.Single(s.DomainEvents));
        Assert.Equal((3m, 3m), (olay.Miktar, olay.KritikSeviye));

        // Going on down to 2 adds no second event.
        s.Dus(1, T0);
        Assert.Single(s.DomainEvents);
        Assert.True(s.KritikMi);
    }

    [Fact]
    public void Stok_eksiye_duser_tukenme_ve_geri_gelme_sifir_esigi_gecilince_bildirilir()
    {
        var s = Stok(2, 0);
        // Quantity may go negative: 2 - 5 = -3, with one StokTukendi.
        s.Dus(5, T0);
        Assert.Equal(-3m, s.Miktar);
        Assert.Single(s.DomainEvents.OfType<StokTukendi>());

        // -3 + 1 = -2 is still not above zero. Adding 4 reaches 2 and raises StokGeldi; adding 1
        // more to 3 raises none.
        s.Ekle(1, T0);
        Assert.Empty(s.DomainEvents.OfType<StokGeldi>());
        s.Ekle(4, T0);
        s.Ekle(1, T0);
        Assert.Single(s.DomainEvents.OfType<StokGeldi>());
    }

    [Theory]
    [InlineData(15, 5, false)]
    [InlineData(2, -8, true)]
    public void Sayim_farki_ekleme_ya_da_dusum_olarak_islenir(int sayilan, int fark, bool kritikOlayi)
    {
        var s = Stok(10, 3);
        // Counting 15 against 10 returns +5. Counting 2 returns -8 and, being at or below 3,
        // raises the critical event.
        Assert.Equal(fark, s.SayimUygula(sayilan, T0));
        Assert.Equal(sayilan, s.Miktar);
        Assert.Equal(kritikOlayi, s.DomainEvents.OfType<KritikStokaDustu>().Any());
    }

    [Fact]
    public void Sifir_miktar_eklenip_dusulemez_eksi_sayim_girilemez()
    {
        var s = Stok(10, 3);
        Assert.Equal("Düşülecek miktar sıfırdan büyük olmalı.", Hata(() => s.Dus(0, T0)));
        Assert.Equal("Eklenecek miktar sıfırdan büyük olmalı.", Hata(() => s.Ekle(0, T0)));
        Assert.Equal("Sayılan miktar negatif olamaz.", Hata(() => s.SayimUygula(-1, T0)));
        Assert.Equal(10m, s.Miktar);
    }
}
