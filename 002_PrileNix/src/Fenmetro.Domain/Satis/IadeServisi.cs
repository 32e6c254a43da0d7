/*
 * Turns a refund request against a paid order into an Iade and records it on the order lines, the
 * payments and the open shift. All checks and the split of the total across payments run before
 * the first state change, so a request rejected by these checks throws before anything is
 * recorded.
 */
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Satis;

public static class IadeServisi
{
    public static Iade IadeOlustur(
        Siparis siparis,
        IReadOnlyList<IadeKalemTalebi> talepler,
        string sebep, bool stokaGeriEkle,
        Guid iadeEdenId, Guid? onaylayanYoneticiId,
        Vardiya aktifVardiya, DateTimeOffset simdi,
        TimeSpan? sure = null)
    {
        var iadeSebep = Guard.Dolu(sebep, "İade sebebi");
        if (talepler.Count == 0) throw new DomainException("İade edilecek ürün seçilmeli.");
        // Duplicate line ids are rejected because each request is checked against KalanAdet on its
        // own, so two requests for one line could together go past it.
        if (talepler.Select(t => t.KalemId).Distinct().Count() != talepler.Count)
            throw new DomainException("Aynı ürün birden fazla kez seçilemez.");
        if (siparis.Durum != SiparisDurumu.Odendi) throw new DomainException("Yalnızca ödenmiş adisyon iade edilebilir.");
        if (aktifVardiya.Durum != VardiyaDurumu.Acik) throw new DomainException("İade için açık vardiya gerekir.");

        var yonetimeGerekli = IadePolitikasi.YoneticiOnayiGerekliMi(siparis, simdi, sure);
        if (yonetimeGerekli && onaylayanYoneticiId is null)
            throw new DomainException($"{(sure ?? IadePolitikasi.VarsayilanSure).TotalMinutes:0} dakikayı geçen satış için yönetici onayı gerekir.");

        var netTutarlar = siparis.KalemNetTutarlari();
        var hesaplar = new List<(SiparisKalemi Kalem, int Adet, Para Tutar)>();
        foreach (var talep in talepler)
        {
            var kalem = siparis.Kalemler.FirstOrDefault(k => k.Id == talep.KalemId) ?? throw new DomainException("İade edilecek kalem bulunamadı.");
            if (talep.Adet <= 0) throw new DomainException("İade adedi sıfırdan büyük olmalı.");
            if (talep.Adet > kalem.KalanAdet) throw new DomainException($"{kalem.UrunAdi} için en fazla {kalem.KalanAdet} adet iade edilebilir.");

            var satirNet = netTutarlar[kalem.Id];
            // Refunding all remaining units takes the line net minus what was already refunded, so
            // the earlier shares and this one add up to the line net. For example, with a net of
            // 90 over 3 units, refunding 1 gives 90*1/3 = 30, and refunding the last 2 then gives
            // 90 - 30 = 60.
            var tutar = talep.Adet == kalem.KalanAdet
                ? satirNet - kalem.IadeEdilenTutar
                : new Para(satirNet.Tutar * talep.Adet / kalem.Adet);
            if (tutar.NegatifMi) tutar = Para.Sifir;
            hesaplar.Add((kalem, talep.Adet, tutar));
        }

        var toplam = Para.Topla(hesaplar.Select(h => h.Tutar));
        var odemeleri = new List<(Odeme Odeme, Para Tutar)>();
        var kalan = toplam;
        // Payments are drained in the order Odemeler lists them, each up to its IadeEdilebilir.
        // For example, a total of 150 over payments of 100 and 80 takes 100, then 50. Any
        // remainder means the payments cannot cover the refund.
        foreach (var odeme in siparis.Odemeler)
        {
            if (kalan.SifirMi) break;
            var tutar = Para.Min(kalan, odeme.IadeEdilebilir);
            if (tutar.Tutar <= 0) continue;
            odemeleri.Add((odeme, tutar));
            kalan -= tutar;
        }
        if (!kalan.SifirMi) throw new DomainException("İade tutarı, iade edilebilir ödeme tutarını aşıyor.");

        var iadeKalemleri = new List<IadeKalemi>();
        foreach (var hesap in hesaplar)
        {
            // Stock usage is scaled to the refunded share of the line.
            var sarfiyat = hesap.Kalem.Sarfiyat
                .Select(d => new StokDusumu(d.StokKalemiId, d.Miktar * hesap.Adet / hesap.Kalem.Adet, d.Birim))
                .ToList();
            iadeKalemleri.Add(new IadeKalemi(hesap.Kalem.Id, hesap.Kalem.UrunAdi, hesap.Adet, hesap.Tutar, sarfiyat));
            siparis.KalemIadeKaydet(hesap.Kalem, hesap.Adet, hesap.Tutar);
        }

        var iadeOdemeleri = new List<IadeOdemeSatiri>();
        foreach (var (odeme, tutar) in odemeleri)
        {
            odeme.IadeKaydet(tutar);
            iadeOdemeleri.Add(new IadeOdemeSatiri(odeme.Id, odeme.Tip, odeme.AltTip, tutar));
            aktifVardiya.IadeKaydet(odeme.Tip, odeme.AltTip, tutar);
        }

        return new Iade(siparis, aktifVardiya.Id, iadeEdenId, onaylayanYoneticiId, iadeSebep, stokaGeriEkle, iadeKalemleri, iadeOdemeleri, toplam, simdi);
    }
}
