/*
 * Tests the Siparis aggregate over its life: line pricing with extras, item and basket discounts
 * and how they spread over lines, complimentary lines, loyalty rewards, payments and closing,
 * splitting and merging, and Para's even split. Lines come from Ornek's Latte helper, so each unit
 * consumes 100 ml milk. Most assertions check GenelToplam, per-line nets or the exact
 * DomainException message.
 */
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;
using static PrileNix.Tests.Domain.Ornek;

namespace PrileNix.Tests.Domain;

public sealed class SiparisTestleri
{
    [Fact]
    public void Masali_serviste_masa_secilmeden_adisyon_acilmaz() =>
        Assert.Equal("Masalı serviste masa seçilmeli.",
            Hata(() => Siparis.Ac(Guid.NewGuid(), 1, SatisKanali.Masa, Guid.NewGuid(), Guid.NewGuid(), T0)));

    [Fact]
    public void Ekstralar_adetleriyle_birim_fiyata_eklenir_kalem_adetle_carpilir()
    {
        var urun = new Urun(Guid.NewGuid(), "Latte", Guid.NewGuid(), TL(50));
        var surup = new Ekstra("Karamel", "Şurup", Guid.NewGuid(), 10, Birim.Mililitre, TL(7.5m));
        // Unit price is the base plus each extra times its count: 50 + 2 × 7.5 = 65. The line then
        // multiplies by quantity: 65 × 2 = 130.
        var birim = urun.BirimFiyatHesapla(new UrunSecimi(Ekstralar: [new EkstraSecimi(surup, 2)]));
        var s = Adisyon();
        s.Kalem(birim.Tutar, 2);

        Assert.Equal(TL(65), birim);
        Assert.Equal(TL(130), s.GenelToplam);
        Assert.Equal("Ekstra adedi sıfırdan büyük olmalı.",
            Hata(() => urun.BirimFiyatHesapla(new UrunSecimi(Ekstralar: [new EkstraSecimi(surup, 0)]))));
    }

    [Fact]
    public void Online_durumlar_yalniz_boyun_uyumlu_oldugu_seceneklerle_verilir()
    {
        var sicak = new UrunSecenegi("Sıcak");
        var buzlu = new UrunSecenegi("Buzlu");
        // The only size, Dev, is tied to Buzlu, so only Buzlu gets an online state and Sıcak gets
        // none.
        var urun = new Urun(Guid.NewGuid(), "Latte", Guid.NewGuid(), TL(50)).SecenekEkle(sicak).SecenekEkle(buzlu)
            .BoyEkle(new Boy("Dev", TL(110), buzlu.Id));
        Assert.Equal([buzlu.Id], urun.OnlineDurumlariHesapla(new Dictionary<Guid, decimal>()).Select(d => d.SecenekId));
    }

    [Theory]
    [InlineData(IndirimTuru.Yuzde, 10, 126)]
    [InlineData(IndirimTuru.Tutar, 20, 120)]
    public void Sepet_indirimi_kalem_indiriminden_sonraki_nete_uygulanir_ve_kaldirilabilir(IndirimTuru tur, int deger, int genel)
    {
        var s = Adisyon();
        var a = s.Kalem(100);
        s.Kalem(50);
        // The last argument, 20, is the percent limit named in the limit error below. Taking 10%
        // off the 100 line leaves 90, so the lines net 90 + 50 = 140. The basket discount then
        // applies to 140: 10% gives 126, 20 TL gives 120.
        s.KalemIndirimiUygula(a.Id, IndirimTuru.Yuzde, 10, "Tanıdık", 20);
        s.SepetIndirimiUygula(tur, deger, "Kampanya", null, Guid.NewGuid(), 20);

        Assert.Equal(TL(140), s.KalemlerNetToplami);
        Assert.Equal(TL(genel), s.GenelToplam);
        // Removing the discounts restores the full 150.
        s.IndirimleriKaldir();
        Assert.Equal(TL(150), s.GenelToplam);
    }

    [Fact]
    public void Adet_azalinca_kalem_indirimi_ayni_oranda_kuculur()
    {
        var s = Adisyon();
        var k = s.Kalem(50, 2);
        // 20 TL off 2 × 50. Dropping to one unit scales the discount to 10, so the total is 50 -
        // 10 = 40.
        s.KalemIndirimiUygula(k.Id, IndirimTuru.Tutar, 20, "Tanıdık", 20);
        s.AdetDegistir(k.Id, 1, []);
        Assert.Equal(TL(40), s.GenelToplam);
    }

    [Theory]
    [InlineData(IndirimTuru.Yuzde, 0, "İndirim sıfırdan büyük olmalı.")]
    [InlineData(IndirimTuru.Yuzde, 101, "İndirim yüzdesi 100'ü geçemez.")]
    [InlineData(IndirimTuru.Tutar, 101, "İndirim tutarı ürün tutarından büyük olamaz.")]
    [InlineData(IndirimTuru.Yuzde, 25, "İndirim limiti %20. Daha fazlası için yönetici gerekir.")]
    [InlineData(IndirimTuru.Tutar, 25, "İndirim limiti %20. Daha fazlası için yönetici gerekir.")]
    public void Indirim_pozitif_tabandan_kucuk_ve_kasiyer_limiti_icinde_olmali(IndirimTuru tur, int deger, string mesaj)
    {
        var s = Adisyon();
        var k = s.Kalem(100);
        // 25 TL on a 100 line is 25%, so it also exceeds the 20% limit. Failed attempts leave the
        // total at 100.
        Assert.Equal(mesaj, Hata(() => s.KalemIndirimiUygula(k.Id, tur, deger, "Tanıdık", 20)));
        Assert.Equal(TL(100), s.GenelToplam);
    }

    [Fact]
    public void Ikram_kalemi_sifirlar_sepet_indirimi_digerlerine_oranla_dagitilir_kurus_farki_sonuncuya_yazilir()
    {
        var s = Adisyon();
        var k = new[] { s.Kalem(10), s.Kalem(10), s.Kalem(10), s.Kalem(25) };
        s.KalemIkramEt(k[3].Id, "Doğum günü");
        // The complimentary 25 line nets 0 and takes no share. The 10 TL is split over the three
        // 10s as 3.33 each, with the leftover kuruş on the last: 6.67, 6.67, 6.66, total 20.
        s.SepetIndirimiUygula(IndirimTuru.Tutar, 10, "Kampanya", null, Guid.NewGuid(), 50);

        var netler = s.KalemNetTutarlari();
        Assert.Equal(new[] { TL(6.67m), TL(6.67m), TL(6.66m), TL(0) }, k.Select(x => netler[x.Id]));
        Assert.Equal(TL(20), s.GenelToplam);
    }

    [Fact]
    public void Sonradan_yapilan_ikramda_tutar_indirimi_kalan_neti_asmaz()
    {
        var s = Adisyon();
        var a = s.Kalem(100);
        s.Kalem(10);
        s.SepetIndirimiUygula(IndirimTuru.Tutar, 50, "Kampanya", null, Guid.NewGuid(), 50);
        // 50 TL off a 110 basket. Once the 100 line is complimentary only 10 net remains, so the
        // discount shrinks to 10 and the total becomes zero.
        s.KalemIkramEt(a.Id, "Bekletme");

        Assert.Equal(TL(10), s.SepetIndirimTutari);
        Assert.True(s.GenelToplam.SifirMi);
    }

    [Fact]
    public void Tum_sepet_ikram_edilince_indirim_yapilamaz_ve_odemesiz_kapanir()
    {
        var s = Adisyon();
        Assert.Equal("Boş sepet ikram edilemez.", Hata(() => s.SepetiIkramEt("Açılış")));
        s.Kalem(40, 2);
        s.SepetiIkramEt("Açılış");

        Assert.Equal("Tutarı sıfır olan sepete indirim yapılamaz.",
            Hata(() => s.SepetIndirimiUygula(IndirimTuru.Yuzde, 10, "Kampanya", null, Guid.NewGuid(), 50)));
        // With a zero total the order closes without any payment and is marked Odendi.
        s.Kapat(T0);
        Assert.Equal(SiparisDurumu.Odendi, s.Durum);
    }

    [Fact]
    public void Sadakat_odulu_cok_adetli_kalemden_bir_adedi_sarfiyatiyla_ayirip_ikram_eder()
    {
        var s = Adisyon();
        var k = s.Kalem(40, 3);
        s.MusteriAta(Guid.NewGuid());
        // One of three units is split off. The original line keeps 2 units and 200 ml; the reward
        // line at index 1 has 1 unit and 100 ml. The total is 2 × 40 = 80, and milk stays 300 ml
        // in one entry.
        s.SadakatOdulunuUygula(k.Id);

        var odul = s.Kalemler[1];
        Assert.Equal((2, 200m), (k.Adet, k.Sarfiyat[0].Miktar));
        Assert.Equal((IkramTuru.SadakatOdulu, 1, 100m), (odul.IkramTuru, odul.Adet, odul.Sarfiyat[0].Miktar));
        Assert.Equal(TL(80), s.GenelToplam);
        Assert.Equal(300m, Assert.Single(s.ToplamSarfiyat()).Miktar);
    }

    [Fact]
    public void Sadakat_odulu_musterisiz_ikramli_indirimli_kalemde_ve_ikinci_kez_uygulanmaz()
    {
        var s = Adisyon();
        var indirimli = s.Kalem(40, 2);
        var ikramli = s.Kalem(20);
        var tek = s.Kalem(30);
        Assert.Equal("Ödül için müşteri seçilmeli.", Hata(() => s.SadakatOdulunuUygula(tek.Id)));
        s.MusteriAta(Guid.NewGuid());
        s.KalemIndirimiUygula(indirimli.Id, IndirimTuru.Tutar, 5, "Tanıdık", 20);
        s.KalemIkramEt(ikramli.Id, "Bekletme");

        Assert.Equal("İndirim uygulanmış üründe ödül kullanılamaz. Önce indirimi kaldırın.",
            Hata(() => s.SadakatOdulunuUygula(indirimli.Id)));
        Assert.Equal("Bu ürün zaten ikram edilmiş.", Hata(() => s.SadakatOdulunuUygula(ikramli.Id)));
        // Once one reward is used, any further line is refused, and the customer cannot be removed
        // while the reward line remains.
        s.SadakatOdulunuUygula(tek.Id);
        Assert.Equal("Bu sepette ödül zaten kullanıldı.", Hata(() => s.SadakatOdulunuUygula(indirimli.Id)));
        Assert.Equal("Sadakat ödülü uygulanmışken müşteri kaldırılamaz. Önce ödüllü ürünü sepetten çıkarın.",
            Hata(s.MusteriKaldir));
    }

    [Fact]
    public void Kismi_odemeden_sonra_kalan_tutar_dusulur_son_odemeyle_adisyon_kapanir()
    {
        var s = Adisyon();
        s.Kalem(60);
        s.Kalem(40);
        // After paying 30 of 100, the order stays Acik with 70 left, and adding lines is refused.
        s.Ode(30);

        Assert.Equal(TL(70), s.Kalan);
        Assert.Equal(SiparisDurumu.Acik, s.Durum);
        Assert.Equal("Ödeme alınmış adisyonda değişiklik yapılamaz.", Hata(() => s.Kalem(10)));

        // The final 70 by card closes the order. It raises one SiparisKapatildi carrying the
        // total, both payments and 200 ml milk for the two lines.
        s.Ode(70, OdemeTipi.KrediKarti);
        var olay = Assert.IsType<SiparisKapatildi>(Assert.Single(s.DomainEvents));
        Assert.Equal(SiparisDurumu.Odendi, s.Durum);
        Assert.Equal((TL(100), 2), (olay.GenelToplam, olay.Odemeler.Count));
        Assert.Equal(200m, Assert.Single(olay.Sarfiyat).Miktar);
        Assert.Equal("Adisyon açık değil.", Hata(() => s.Ode(1)));
    }

    [Fact]
    public void Odeme_bos_adisyona_sifir_ya_da_kalandan_fazla_alinmaz_eksik_odemeyle_kapanmaz()
    {
        var s = Adisyon();
        Assert.Equal("Boş adisyon için ödeme alınamaz.", Hata(() => s.Ode(10)));
        s.Kalem(100);
        Assert.Equal("Ödeme tutarı sıfırdan büyük olmalı.", Hata(() => s.Ode(0)));
        // 100.01 exceeds the 100 remaining by one kuruş.
        Assert.Equal("Ödeme, kalan tutardan fazla olamaz.", Hata(() => s.Ode(100.01m)));
        Assert.Equal("Ödenmemiş tutar var, adisyon kapatılamaz.", Hata(() => s.Kapat(T0)));
    }

    [Fact]
    public void Bolme_secilen_kalemleri_tasir_en_az_birini_birakir_birlestirme_geri_toplar()
    {
        var s = Adisyon();
        var a = s.Kalem(60);
        var b = s.Kalem(40);
        Assert.Equal("Tüm kalemler taşınamaz, en az biri kalmalı.", Hata(() => s.Bol([a.Id, b.Id], 2, T0)));

        // The repeated id moves b once, so 60 stays and the new order gets 40.
        var yeni = s.Bol([b.Id, b.Id], 2, T0);
        Assert.Equal((TL(60), TL(40)), (s.GenelToplam, yeni.GenelToplam));
        // Merging brings the 40 back and marks the split order Birlestirildi.
        s.Birlestir(yeni);
        Assert.Equal(TL(100), s.GenelToplam);
        Assert.Equal(SiparisDurumu.Birlestirildi, yeni.Durum);
    }

    [Fact]
    public void Para_esit_bolunurken_artan_kuruslar_bastakilere_verilir()
    {
        // 100 / 3 leaves one kuruş over, which goes to the first share.
        Assert.Equal(new[] { TL(33.34m), TL(33.33m), TL(33.33m) }, TL(100).EsitBol(3));
        Assert.Equal("Kişi sayısı sıfırdan büyük olmalı.", Hata(() => TL(100).EsitBol(0)));
        Assert.Equal("Negatif tutar bölünemez.", Hata(() => TL(-1).EsitBol(2)));
    }
}
