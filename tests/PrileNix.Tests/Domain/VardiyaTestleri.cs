/*
 * Tests the Vardiya cash register shift: expected cash and per-key system totals from sales, cash
 * in and out, mid-shift drops and refunds, checks on those moves, and closing with counted
 * amounts, transferred cash and carryover. System totals are keyed by payment type, with the alt
 * type after a colon when one is given.
 */
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using static PrileNix.Tests.Domain.Ornek;

namespace PrileNix.Tests.Domain;

public sealed class VardiyaTestleri
{
    private static readonly Guid Kasiyer = Guid.NewGuid();

    private static Vardiya Ac(decimal nakit) => Vardiya.Ac(Guid.NewGuid(), Kasiyer, TL(nakit), T0);

    /// <summary>
    /// Builds one payment summary line. altTip stays null unless a test needs an alt-type key.
    /// </summary>
    private static OdemeOzeti O(OdemeTipi tip, decimal tutar, string? altTip = null) => new(tip, altTip, TL(tutar));

    [Fact]
    public void Acilis_nakdi_negatif_olamaz() =>
        Assert.Equal("Açılış nakdi negatif olamaz.", Hata(() => Ac(-1)));

    [Fact]
    public void Beklenen_nakit_acilis_satis_ve_giristen_cikis_ara_kasa_ve_iade_dusulerek_bulunur()
    {
        var v = Ac(200);
        // One SatisKaydet call with three payment lines counts as one sale.
        v.SatisKaydet([O(OdemeTipi.Nakit, 100), O(OdemeTipi.KrediKarti, 50), O(OdemeTipi.YemekKarti, 40, "Multinet")]);
        v.NakitGirisi(TL(30), "Bozuk para", null, Kasiyer, T0);
        v.NakitCikisi(TL(20), "Süt alımı", null, Kasiyer, T0);
        v.AraKasa(TL(50), null, Kasiyer, T0);
        v.IadeKaydet(OdemeTipi.Nakit, null, TL(10));
        v.IadeKaydet(OdemeTipi.YemekKarti, "Multinet", TL(15));

        var sistem = v.SistemTutarlari();
        // Expected cash is 200 + 100 + 30 - 20 - 50 - 10 = 250. Card 50 is unaffected, and the
        // meal card nets 40 - 15 = 25 under "YemekKarti:Multinet".
        Assert.Equal(TL(250), v.BeklenenNakit);
        Assert.Equal((TL(250), TL(50), TL(25)), (sistem["Nakit"], sistem["KrediKarti"], sistem["YemekKarti:Multinet"]));
        Assert.Equal(1, v.SatisAdedi);
    }

    [Fact]
    public void Nakit_hareketi_sebepsiz_sifir_ya_da_kasadakinden_fazla_olamaz()
    {
        var v = Ac(100);
        Assert.Equal("Sebep boş olamaz.", Hata(() => v.NakitGirisi(TL(10), " ", null, Kasiyer, T0)));
        Assert.Equal("Tutar sıfırdan büyük olmalı.", Hata(() => v.NakitCikisi(TL(0), "Süt", null, Kasiyer, T0)));
        // A drop of 100.01 is more than the 100 opening cash.
        Assert.Equal("Kasada yeterli nakit yok.", Hata(() => v.AraKasa(TL(100.01m), null, Kasiyer, T0)));
        Assert.Equal("İade tutarı sıfırdan büyük olmalı.", Hata(() => v.IadeKaydet(OdemeTipi.Nakit, null, TL(0))));
        // None of the rejected moves was recorded.
        Assert.Empty(v.NakitHareketleri);
    }

    [Fact]
    public void Gun_sonu_her_anahtarda_sayilandan_sistemi_cikarir_aktarilmayan_nakit_devreder()
    {
        var v = Ac(100);
        v.SatisKaydet([O(OdemeTipi.Nakit, 100), O(OdemeTipi.KrediKarti, 50)]);
        var sayilan = new Dictionary<string, Para> { ["Nakit"] = TL(195), ["KrediKarti"] = TL(50), ["Havale"] = TL(10) };
        // System cash is 100 + 100 = 200 and card is 50. Havale has no system amount at all.
        var r = v.Kapat(sayilan, T0.AddHours(8), TL(150));

        // Each difference is counted minus system: 195 - 200 = -5, 50 - 50 = 0, and 10 - 0 = 10
        // for a key with no system amount.
        Assert.Equal(new[] { ("Nakit", -5m), ("KrediKarti", 0m), ("Havale", 10m) }, r.Satirlar.Select(s => (s.Anahtar, s.Fark.Tutar)));
        // 250 system against 255 counted gives a total difference of 5.
        Assert.Equal((TL(250), TL(255), TL(5)), (r.ToplamSistem, r.ToplamGirilen, r.ToplamFark));
        Assert.Equal(TL(150), r.HesabaAktarilan);
        // Carryover is counted cash minus the transfer: 195 - 150 = 45.
        Assert.Equal(TL(45), r.Devir);
        Assert.Equal(TL(5), Assert.IsType<VardiyaKapatildi>(v.DomainEvents[^1]).ToplamFark);
        Assert.Equal("Vardiya kapalı.", Hata(() => v.SatisKaydet([O(OdemeTipi.Nakit, 10)])));
    }

    [Theory]
    [InlineData(-1, "Hesaba aktarılan tutar negatif olamaz.")]
    [InlineData(101, "Hesaba aktarılan tutar, saydığınız nakitten fazla olamaz.")]
    public void Hesaba_aktarilan_eksi_ya_da_sayilan_nakitten_fazla_olamaz(int aktarilan, string mesaj)
    {
        var v = Ac(100);
        // Counted cash is 100, so a transfer of 101 is refused. Either failure leaves the shift
        // open.
        Assert.Equal(mesaj, Hata(() => v.Kapat(new Dictionary<string, Para> { ["Nakit"] = TL(100) }, T0, TL(aktarilan))));
        Assert.Equal(VardiyaDurumu.Acik, v.Durum);
    }
}
