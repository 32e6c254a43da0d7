/*
 * Tests refunds of a paid order through IadeServisi.IadeOlustur and IadePolitikasi. Each test
 * builds a fresh paid order with Odenmis and an open shift with AcikVardiya. It then checks the
 * refund amount and how it spreads over the original payments, each row's channel and status, the
 * shift's refund totals, the stock to return and the order's state. Refunds on the same order
 * build on each other, so a later call only sees what earlier calls left unrefunded.
 */
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using static PrileNix.Tests.Domain.Ornek;

namespace PrileNix.Tests.Domain;

public sealed class IadeTestleri
{
    /// <summary>A: 3 × 30, B: 10; 10 TL sepet indirimiyle netler A 81, B 9; 50 nakit + 40 kartla T0'da kapanır.</summary>
    private static (Siparis S, SiparisKalemi A, SiparisKalemi B) Odenmis()
    {
        var s = Adisyon();
        var a = s.Kalem(30, 3);
        var b = s.Kalem(10);
        s.SepetIndirimiUygula(IndirimTuru.Tutar, 10, "Kampanya", null, Guid.NewGuid(), 20);
        s.Ode(50);
        s.Ode(40, OdemeTipi.KrediKarti);
        return (s, a, b);
    }

    /// <summary>
    /// Each call opens a new shift at T0 with 100 TL opening cash, so tests never share refund
    /// totals.
    /// </summary>
    private static Vardiya AcikVardiya() => Vardiya.Ac(Guid.NewGuid(), Guid.NewGuid(), TL(100), T0);

    /// <summary>
    /// Refunds at T0 plus 10 minutes, inside the 30-minute window shown in the first test, so no
    /// manager id is needed. The true argument is what makes GeriEklenecekStok non-empty in these
    /// tests.
    /// </summary>
    private static Iade Yap(Siparis s, Vardiya v, params IadeKalemTalebi[] talepler) =>
        IadeServisi.IadeOlustur(s, talepler, "Soğuk geldi", true, Guid.NewGuid(), null, v, T0.AddMinutes(10));

    [Fact]
    public void Acik_adisyon_ve_sureyi_gecen_satis_yonetici_onayi_ister()
    {
        var (s, _, _) = Odenmis();
        // An open order needs approval whatever the time. The paid order closed at T0, so 30
        // minutes still passes and 31 does not. An explicit 10-minute limit makes 11 minutes need
        // approval.
        Assert.True(IadePolitikasi.YoneticiOnayiGerekliMi(Adisyon(), T0));
        Assert.False(IadePolitikasi.YoneticiOnayiGerekliMi(s, T0.AddMinutes(30)));
        Assert.True(IadePolitikasi.YoneticiOnayiGerekliMi(s, T0.AddMinutes(31)));
        Assert.True(IadePolitikasi.YoneticiOnayiGerekliMi(s, T0.AddMinutes(11), TimeSpan.FromMinutes(10)));
    }

    [Fact]
    public void Kismi_iade_indirim_dagitilmis_netten_adede_oranlanir_once_ilk_odemeden_doner()
    {
        var (s, a, _) = Odenmis();
        var v = AcikVardiya();
        // One of A's three units is refunded. Its discounted net 81 / 3 = 27 comes entirely from
        // the first payment, 50 cash, so there is a single manual cash row.
        var iade = Yap(s, v, new IadeKalemTalebi(a.Id, 1));

        var satir = Assert.Single(iade.OdemeSatirlari);
        Assert.Equal(TL(27), iade.Tutar);
        Assert.Equal((OdemeTipi.Nakit, IadeKanali.Elle, TL(27)), (satir.Tip, satir.Kanal, satir.Tutar));
        Assert.Equal(IadeDurumu.ElleBekliyor, iade.Durum);
        Assert.Equal(TL(27), v.Iadeler["Nakit"]);
        // 100 ml is one unit's share of A's 300 ml milk consumption.
        Assert.Equal(100m, Assert.Single(iade.GeriEklenecekStok()).Miktar);
        // The order stays Odendi while some units remain unrefunded.
        Assert.Equal((1, SiparisDurumu.Odendi), (a.IadeEdilenAdet, s.Durum));
    }

    [Fact]
    public void Sonraki_iadeler_odemelere_sirayla_yayilir_son_adet_kalan_netin_tamamini_alir()
    {
        var (s, a, b) = Odenmis();
        var v = AcikVardiya();
        Yap(s, v, new IadeKalemTalebi(a.Id, 1));
        // After the first 27, cash has 23 left, so the second 27 splits into 23 cash and 4 card.
        var ikinci = Yap(s, v, new IadeKalemTalebi(a.Id, 1));
        // The last A unit takes the net still left, 81 - 27 - 27 = 27, plus B's 9, for 36. Only
        // card remains (40 - 4 = 36), so the status is PosBekliyor. False returns no stock, and
        // with every unit refunded the order becomes IadeEdildi.
        var son = IadeServisi.IadeOlustur(s, [new(a.Id, 1), new(b.Id, 1)], "Soğuk", false, Guid.NewGuid(), null, v, T0.AddMinutes(10));

        Assert.Equal(new[] { TL(23), TL(4) }, ikinci.OdemeSatirlari.Select(o => o.Tutar));
        Assert.Equal(TL(36), son.Tutar);
        Assert.Equal(IadeDurumu.PosBekliyor, son.Durum);
        Assert.Empty(son.GeriEklenecekStok());
        Assert.Equal(SiparisDurumu.IadeEdildi, s.Durum);
    }

    [Fact]
    public void Odeme_satiri_kendi_kanalindan_onaylanir_hepsi_bitince_iade_tamamlanir()
    {
        var (s, a, b) = Odenmis();
        // A full refund of 81 + 9 = 90 splits into 50 cash at index 0 and 40 card at index 1,
        // following the payment order.
        var iade = Yap(s, AcikVardiya(), new(a.Id, 3), new(b.Id, 1));
        var (nakit, kart) = (iade.OdemeSatirlari[0], iade.OdemeSatirlari[1]);

        Assert.Equal("Bu satır POS ile iade edilmez.", Hata(() => iade.PosOnayiAlindi(nakit.Id, "R1")));
        Assert.Equal("Bu satır elle iade edilmez.", Hata(() => iade.ElleYapildiOnayla(kart.Id)));
        Assert.Equal("İade satırı bulunamadı.", Hata(() => iade.ElleYapildiOnayla(Guid.NewGuid())));
        // Confirming only the POS row leaves the refund waiting on the manual cash row. It becomes
        // Tamamlandi once both are confirmed.
        iade.PosOnayiAlindi(kart.Id, "R1");
        Assert.Equal(IadeDurumu.ElleBekliyor, iade.Durum);
        iade.ElleYapildiOnayla(nakit.Id);
        Assert.Equal(IadeDurumu.Tamamlandi, iade.Durum);
    }

    [Fact]
    public void Sureyi_gecen_iade_yonetici_onayi_ister_acik_vardiya_ve_odenmis_adisyon_gerekir()
    {
        var (s, a, _) = Odenmis();
        var v = AcikVardiya();
        var talep = new IadeKalemTalebi(a.Id, 1);
        // One hour after closing, with a 45-minute limit and no manager, the refund fails. The
        // same request with a manager id succeeds and records that id.
        Assert.Equal("45 dakikayı geçen satış için yönetici onayı gerekir.", Hata(() =>
            IadeServisi.IadeOlustur(s, [talep], "Soğuk", true, Guid.NewGuid(), null, v, T0.AddHours(1), TimeSpan.FromMinutes(45))));

        var yonetici = Guid.NewGuid();
        var iade = IadeServisi.IadeOlustur(s, [talep], "Soğuk", true, Guid.NewGuid(), yonetici, v, T0.AddHours(1));
        Assert.Equal(yonetici, iade.OnaylayanId);

        v.Kapat(new Dictionary<string, Para>(), T0.AddHours(2));
        // After Kapat the shift no longer accepts refunds.
        Assert.Equal("İade için açık vardiya gerekir.", Hata(() => Yap(s, v, talep)));
        Assert.Equal("Yalnızca ödenmiş adisyon iade edilebilir.", Hata(() => Yap(Adisyon(), AcikVardiya(), talep)));
    }

    [Fact]
    public void Iade_sebepli_tekrarsiz_ve_kalan_adedi_asmayan_talep_ister()
    {
        var (s, a, _) = Odenmis();
        var v = AcikVardiya();
        Assert.Equal("İade sebebi boş olamaz.",
            Hata(() => IadeServisi.IadeOlustur(s, [new(a.Id, 1)], " ", true, Guid.NewGuid(), null, v, T0)));
        Assert.Equal("İade edilecek ürün seçilmeli.", Hata(() => Yap(s, v)));
        Assert.Equal("Aynı ürün birden fazla kez seçilemez.", Hata(() => Yap(s, v, new(a.Id, 1), new(a.Id, 1))));
        Assert.Equal("İade edilecek kalem bulunamadı.", Hata(() => Yap(s, v, new IadeKalemTalebi(Guid.NewGuid(), 1))));
        Assert.Equal("İade adedi sıfırdan büyük olmalı.", Hata(() => Yap(s, v, new IadeKalemTalebi(a.Id, 0))));
        Assert.Equal("Latte için en fazla 3 adet iade edilebilir.", Hata(() => Yap(s, v, new IadeKalemTalebi(a.Id, 4))));
        // None of the rejected requests changed the shift's refund totals.
        Assert.Empty(v.Iadeler);
    }
}
