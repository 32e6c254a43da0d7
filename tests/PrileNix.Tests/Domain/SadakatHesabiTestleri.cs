/*
 * Tests SadakatHesabi: stamps become rewards at the rule's threshold, expired stamps stop
 * counting, rewards can be spent, and invalid rules are refused. The account's domain events
 * confirm each reward earned or used.
 */
using PrileNix.Domain.Sadakat;
using static PrileNix.Tests.Domain.Ornek;

namespace PrileNix.Tests.Domain;

public sealed class SadakatHesabiTestleri
{
    [Fact]
    public void Esige_ulasan_damgalar_odule_donusur_artani_sonraki_odule_kalir()
    {
        var h = SadakatHesabi.Ac(Guid.NewGuid());
        h.KuralGuncelle(new SadakatKurali(5));
        // Adding zero stamps raises no event.
        h.DamgaEkle(0, T0);
        Assert.Empty(h.DomainEvents);

        // With a threshold of 5, 12 stamps give 2 rewards using 10 stamps. The other 2 stay toward
        // the next reward, and each reward raises its own event.
        h.DamgaEkle(12, T0);
        Assert.Equal((2, 2, 2), (h.KullanilabilirOdul, h.ToplamKazanilanOdul, h.Damgalar.Count));
        Assert.Equal(2, h.DomainEvents.OfType<OdulHakkiKazanildi>().Count());
    }

    [Fact]
    public void Gecerlilik_suresi_dolan_damgalar_sayilmaz_ve_odule_katilmaz()
    {
        var h = SadakatHesabi.Ac(Guid.NewGuid(), new SadakatKurali(5, 1));
        h.DamgaEkle(4, T0);
        // Under rule (5, 1), stamps from T0 count until one second before a month has passed, and
        // none count at exactly one month.
        Assert.Equal(4, h.GecerliDamga(T0.AddMonths(1).AddSeconds(-1)));
        Assert.Equal(0, h.GecerliDamga(T0.AddMonths(1)));

        // The four expired stamps are dropped, so the one new stamp is the only one left and no
        // reward is earned.
        h.DamgaEkle(1, T0.AddMonths(1));
        Assert.Equal((0, 1), (h.KullanilabilirOdul, h.Damgalar.Count));
    }

    [Fact]
    public void Odul_kullanilinca_hak_azalir_hak_yoksa_kullanilamaz()
    {
        var h = SadakatHesabi.Ac(Guid.NewGuid());
        h.DamgaEkle(10, T0);
        h.OdulKullan(T0);

        Assert.Equal((0, 1), (h.KullanilabilirOdul, h.ToplamKazanilanOdul));
        Assert.IsType<OdulKullanildi>(h.DomainEvents[^1]);
        Assert.Equal("Kullanılabilir ödül yok.", Hata(() => h.OdulKullan(T0)));
    }

    [Theory]
    [InlineData(0, 12, "Ödül için damga sayısı sıfırdan büyük olmalı.")]
    [InlineData(10, 0, "Geçerlilik süresi sıfırdan büyük olmalı.")]
    public void Kural_sifir_damga_ya_da_sifir_aylik_gecerlilik_kabul_etmez(int damga, int ay, string mesaj)
    {
        var h = SadakatHesabi.Ac(Guid.NewGuid());
        // A rejected rule leaves the default rule in place.
        Assert.Equal(mesaj, Hata(() => h.KuralGuncelle(new SadakatKurali(damga, ay))));
        Assert.Equal(SadakatKurali.Varsayilan, h.Kural);
    }
}
