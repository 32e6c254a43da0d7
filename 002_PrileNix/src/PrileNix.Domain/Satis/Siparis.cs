/*
 * Models an order as an aggregate that owns its line items and payments and computes every money
 * total from them on each read. Mutating methods first require the order to be open through
 * AcikSart, and most also refuse once any payment exists through OdemeYokSart, so items, discounts
 * and complimentary marks freeze after the first payment. Payments build up until Kalan reaches
 * zero, and then OdemeEkle calls Kapat, which sets Odendi and raises SiparisKapatildi with merged
 * stock consumption and payment summaries. Line items change only through internal methods of
 * SiparisKalemi that the order calls.
 */
namespace PrileNix.Domain.Satis;

using PrileNix.Domain.Katalog;
using PrileNix.Domain.Ortak;

/// <summary>Sipariş aggregate root'u.</summary>
public sealed class Siparis : AggregateRoot
{
    /// <summary>
    /// Items owned by this order; Bol and Birlestir move the same item instances between orders
    /// rather than copying them.
    /// </summary>
    private readonly List<SiparisKalemi> _kalemler = [];
    /// <summary>
    /// Payments are only ever appended; a single entry is enough to block most edits through
    /// OdemeYokSart.
    /// </summary>
    private readonly List<Odeme> _odemeler = [];

    private Siparis() { }

    /// <summary>Şube kimliği.</summary>
    public Guid SubeId { get; private set; }

    /// <summary>Şube içi adisyon numarası.</summary>
    public int No { get; private set; }

    /// <summary>Satış kanalı.</summary>
    public SatisKanali Kanal { get; private set; }

    /// <summary>Masalı serviste masa kimliği.</summary>
    public Guid? MasaId { get; private set; }

    /// <summary>Müşteri kimliği.</summary>
    public Guid? MusteriId { get; private set; }

    /// <summary>Adisyonu açan kasiyer.</summary>
    public Guid KasiyerId { get; private set; }

    /// <summary>Adisyonun açıldığı vardiya.</summary>
    public Guid VardiyaId { get; private set; }

    /// <summary>Açılış zamanı.</summary>
    public DateTimeOffset OlusturmaZamani { get; private set; }

    /// <summary>Kapanış (ödeme ya da iptal) zamanı.</summary>
    public DateTimeOffset? KapanisZamani { get; private set; }

    /// <summary>Adisyon durumu.</summary>
    public SiparisDurumu Durum { get; private set; }

    /// <summary>Sepet geneli indirim; yoksa <c>null</c>.</summary>
    public SiparisIndirimi? SepetIndirimi { get; private set; }

    /// <summary>Sipariş kalemleri.</summary>
    public IReadOnlyList<SiparisKalemi> Kalemler => _kalemler;

    /// <summary>Alınan ödemeler.</summary>
    public IReadOnlyList<Odeme> Odemeler => _odemeler;

    /// <summary>
    /// Neither constructor assigns Durum, so a newly opened order carries the default value of
    /// SiparisDurumu.
    /// </summary>
    private Siparis(Guid subeId, int no, SatisKanali kanal, Guid kasiyerId, Guid vardiyaId, DateTimeOffset simdi, Guid? masaId)
    {
        SubeId = subeId;
        No = no;
        Kanal = kanal;
        KasiyerId = kasiyerId;
        VardiyaId = vardiyaId;
        OlusturmaZamani = simdi;
        MasaId = masaId;
    }

    /// <summary>Yeni adisyon açar; masalı serviste masa zorunludur.</summary>
    public static Siparis Ac(Guid subeId, int no, SatisKanali kanal, Guid kasiyerId, Guid vardiyaId, DateTimeOffset simdi, Guid? masaId = null)
    {
        // Only the Masa channel demands a table; other channels may still be given a masaId and
        // keep it.
        if (kanal == SatisKanali.Masa && !masaId.HasValue)
        {
            throw new DomainException("Masalı serviste masa seçilmeli.");
        }

        return new Siparis(subeId, no, kanal, kasiyerId, vardiyaId, simdi, masaId);
    }

    /// <summary>Kalemlerin brüt toplamı.</summary>
    public Para BrutToplam => Para.Topla(_kalemler.Select(k => k.Brut));

    /// <summary>Kalemlerin indirim sonrası neti.</summary>
    public Para KalemlerNetToplami => Para.Topla(_kalemler.Select(k => k.Net));

    /// <summary>Sepet geneli indirimin tutarı.</summary>
    public Para SepetIndirimTutari
    {
        get
        {
            // No basket discount means a zero amount, so GenelToplam equals KalemlerNetToplami.
            if (SepetIndirimi is null)
            {
                return Para.Sifir;
            }

            // The base is the item nets after item discounts and complimentary items. A percentage
            // is taken from that base, and a fixed amount is capped at it, e.g. a fixed 100 on a
            // net of 80 yields 80 and GenelToplam becomes 0, never negative.
            var taban = KalemlerNetToplami;
            return SepetIndirimi.Tur == IndirimTuru.Yuzde
                ? taban.Yuzde(SepetIndirimi.Deger)
                : Para.Min(new Para(SepetIndirimi.Deger), taban);
        }
    }

    /// <summary>Genel indirim sonrası toplam.</summary>
    public Para GenelToplam => KalemlerNetToplami - SepetIndirimTutari;

    /// <summary>Ödenen toplam.</summary>
    public Para Odenen => Para.Topla(_odemeler.Select(o => o.Tutar));

    /// <summary>Ödenmesi kalan tutar.</summary>
    public Para Kalan => GenelToplam - Odenen;

    /// <summary>
    /// Her kalemin net tutarı; sepet indirimi kalemlerin netine oranla dağıtılır,
    /// yuvarlama farkı son kaleme yazılır.
    /// </summary>
    public IReadOnlyDictionary<Guid, Para> KalemNetTutarlari()
    {
        // Every item starts at its own net, which is the final answer for complimentary items and
        // for the case with no basket discount.
        var sonuc = new Dictionary<Guid, Para>();
        foreach (var kalem in _kalemler)
        {
            sonuc[kalem.Id] = kalem.Net;
        }

        var iskontoTutari = SepetIndirimTutari;
        var ikramdanArinmisTaban = KalemlerNetToplami;
        // Nothing to spread when there is no discount or every net is zero; this also keeps the
        // division below from dividing by zero.
        if (iskontoTutari.Tutar <= 0 || ikramdanArinmisTaban.Tutar <= 0)
        {
            return sonuc;
        }

        // Only items with a positive net share the discount, so complimentary items stay at zero.
        var taban = _kalemler
            .Where(k => k.Net.Tutar > 0)
            .ToList();
        var kalan = iskontoTutari;
        // Shares follow each item's net, e.g. discount 10 over nets 30, 30, 40: the first two get
        // 10*30/100 = 3 each, and the last gets the remaining 4. Because the last item takes
        // whatever is left, the shares always add up to the whole discount, and Min keeps earlier
        // shares from exceeding what remains.
        for (var i = 0; i < taban.Count; i++)
        {
            var kalem = taban[i];
            var pay = i == taban.Count - 1
                ? kalan
                : Para.Min(new Para(iskontoTutari.Tutar * kalem.Net.Tutar / ikramdanArinmisTaban.Tutar), kalan);
            kalan -= pay;
            sonuc[kalem.Id] = kalem.Net - pay;
        }

        return sonuc;
    }

    /// <summary>Tüm kalemlerin stok kalemi bazında birleştirilmiş sarfiyatı.</summary>
    public IReadOnlyList<StokDusumu> ToplamSarfiyat()
    {
        // Entries are merged by StokKalemiId: two entries of 0.2 and 0.3 for the same stock item
        // become one entry of 0.5, keeping the other fields of the first one seen.
        var dusumlar = new Dictionary<Guid, StokDusumu>();
        foreach (var kalem in _kalemler)
        {
            foreach (var dusum in kalem.Sarfiyat)
            {
                if (dusumlar.TryGetValue(dusum.StokKalemiId, out var mevcut))
                {
                    dusumlar[dusum.StokKalemiId] = mevcut with { Miktar = mevcut.Miktar + dusum.Miktar };
                }
                else
                {
                    dusumlar[dusum.StokKalemiId] = dusum;
                }
            }
        }

        return [.. dusumlar.Values];
    }

    /// <summary>Yeni kalem ekler.</summary>
    public SiparisKalemi KalemEkle(
        Guid urunId, string urunAdi, Guid kategoriId, Para birimFiyat, int adet, IEnumerable<StokDusumu> sarfiyat, string? not = null)
    {
        // Items can be added only while the order is open and unpaid; a zero or negative count and
        // a negative unit price are rejected.
        AcikSart();
        OdemeYokSart();
        if (adet <= 0) throw new DomainException("Adet sıfırdan büyük olmalı.");
        if (birimFiyat.NegatifMi) throw new DomainException("Fiyat negatif olamaz.");

        // The value returned by Guard.Dolu is stored as the product name.
        var kalem = new SiparisKalemi(urunId, Guard.Dolu(urunAdi, "Ürün adı"), kategoriId, birimFiyat, adet, sarfiyat, not);
        _kalemler.Add(kalem);
        return kalem;
    }

    /// <summary>Kalemi sepetten çıkarır (henüz ödeme yokken).</summary>
    public void KalemCikar(Guid kalemId)
    {
        AcikSart();
        OdemeYokSart();
        // KalemBul throws for an unknown id, so removal never silently does nothing.
        _kalemler.Remove(KalemBul(kalemId));
    }

    /// <summary>Kalem adedini değiştirir; sarfiyat da yeni adete göre yeniden yazılır.</summary>
    public void AdetDegistir(Guid kalemId, int adet, IEnumerable<StokDusumu> yeniSarfiyat)
    {
        AcikSart();
        OdemeYokSart();
        if (adet <= 0) throw new DomainException("Adet sıfırdan büyük olmalı.");
        // AdetAta also scales the item discount down when the count drops; raising the count
        // leaves the discount amount as it was.
        KalemBul(kalemId).AdetAta(adet, yeniSarfiyat);
    }

    /// <summary>Henüz mutfağa gönderilmemiş kalemleri işaretleyip döndürür.</summary>
    public IReadOnlyList<SiparisKalemi> MutfagaGonder()
    {
        AcikSart();
        // Calling this again returns only items added since the previous call, because already
        // sent items are skipped.
        var gonderilecek = _kalemler.Where(k => !k.MutfagaGonderildi).ToList();
        foreach (var kalem in gonderilecek)
        {
            kalem.MutfagaGonderildiIsaretle();
        }
        return gonderilecek;
    }

    /// <summary>Müşteri atar.</summary>
    public void MusteriAta(Guid musteriId)
    {
        AcikSart();
        MusteriId = musteriId;
    }

    /// <summary>Müşteri atamasını kaldırır.</summary>
    public void MusteriKaldir()
    {
        AcikSart();
        // A loyalty reward needs a customer, so the customer cannot be removed while a rewarded
        // item remains.
        if (_kalemler.Any(k => k.IkramTuru == IkramTuru.SadakatOdulu))
        {
            throw new DomainException("Sadakat ödülü uygulanmışken müşteri kaldırılamaz. Önce ödüllü ürünü sepetten çıkarın.");
        }
        MusteriId = null;
    }

    /// <summary>Kalem bazlı indirim uygular.</summary>
    public void KalemIndirimiUygula(Guid kalemId, IndirimTuru tur, decimal deger, string sebep, decimal maksimumYuzde)
    {
        AcikSart();
        OdemeYokSart();
        Guard.Dolu(sebep, "İndirim sebebi");
        var kalem = KalemBul(kalemId);
        // The item discount is checked against the gross amount, not the net, so an earlier item
        // discount does not shrink the base.
        var taban = kalem.Brut;
        if (taban.SifirMi) throw new DomainException("Tutarı sıfır olan ürüne indirim yapılamaz.");
        // The computed amount replaces any earlier item discount; it does not add to it.
        var tutar = IndirimTutariHesapla(tur, deger, taban, maksimumYuzde);
        kalem.IndirimAta(tutar);
    }

    /// <summary>Sepet geneli indirim uygular.</summary>
    public void SepetIndirimiUygula(IndirimTuru tur, decimal deger, string sebep, string? aciklama, Guid uygulayanId, decimal maksimumYuzde)
    {
        AcikSart();
        OdemeYokSart();
        Guard.Dolu(sebep, "İndirim sebebi");
        var taban = KalemlerNetToplami;
        if (taban.SifirMi) throw new DomainException("Tutarı sıfır olan sepete indirim yapılamaz.");
        // The amount is computed here only to enforce the limits; only the type and value are
        // stored, and SepetIndirimTutari recomputes the amount from the current net on each read.
        _ = IndirimTutariHesapla(tur, deger, taban, maksimumYuzde);
        SepetIndirimi = new SiparisIndirimi(tur, deger, sebep.Trim(), aciklama, uygulayanId);
    }

    /// <summary>Sepet ve kalem indirimlerini kaldırır.</summary>
    public void IndirimleriKaldir()
    {
        AcikSart();
        OdemeYokSart();
        SepetIndirimi = null;
        foreach (var kalem in _kalemler)
        {
            kalem.IndirimAta(Para.Sifir);
        }
    }

    /// <summary>
    /// Fixed amounts are turned into a percentage of the base for the limit check, e.g. 15 off 60
    /// is 25%, which throws when maksimumYuzde is 20. A percentage above 100 or a fixed amount
    /// above the base is rejected first.
    /// </summary>
    private static Para IndirimTutariHesapla(IndirimTuru tur, decimal deger, Para taban, decimal maksimumYuzde)
    {
        Guard.Pozitif(deger, "İndirim");
        decimal yuzde;
        Para tutar;
        if (tur == IndirimTuru.Yuzde)
        {
            if (deger > 100) throw new DomainException("İndirim yüzdesi 100'ü geçemez.");
            yuzde = deger;
            tutar = taban.Yuzde(deger);
        }
        else
        {
            tutar = new Para(deger);
            if (tutar > taban) throw new DomainException("İndirim tutarı ürün tutarından büyük olamaz.");
            yuzde = tutar.Tutar / taban.Tutar * 100;
        }

        if (yuzde > maksimumYuzde)
        {
            throw new DomainException($"İndirim limiti %{maksimumYuzde:0.##}. Daha fazlası için yönetici gerekir.");
        }

        return tutar;
    }

    /// <summary>Tek kalemi ikram eder.</summary>
    public void KalemIkramEt(Guid kalemId, string sebep)
    {
        AcikSart();
        OdemeYokSart();
        // The item discount is left in place, but Net returns zero for any complimentary type
        // anyway.
        KalemBul(kalemId).IkramAta(IkramTuru.Ikram, Guard.Dolu(sebep, "İkram sebebi"));
    }

    /// <summary>Tüm sepeti ikram eder.</summary>
    public void SepetiIkramEt(string sebep)
    {
        AcikSart();
        OdemeYokSart();
        if (_kalemler.Count == 0) throw new DomainException("Boş sepet ikram edilemez.");
        var ikramSebebi = Guard.Dolu(sebep, "İkram sebebi");
        foreach (var kalem in _kalemler)
        {
            kalem.IkramAta(IkramTuru.Ikram, ikramSebebi);
        }
    }

    /// <summary>Seçilen kalemin bir adedine sadakat ödülü uygular.</summary>
    public void SadakatOdulunuUygula(Guid kalemId)
    {
        AcikSart();
        OdemeYokSart();
        if (!MusteriId.HasValue) throw new DomainException("Ödül için müşteri seçilmeli.");
        // At most one loyalty reward per order.
        if (_kalemler.Any(k => k.IkramTuru == IkramTuru.SadakatOdulu))
        {
            throw new DomainException("Bu sepette ödül zaten kullanıldı.");
        }

        var kalem = KalemBul(kalemId);
        if (kalem.IkramTuru != IkramTuru.Yok) throw new DomainException("Bu ürün zaten ikram edilmiş.");
        // With several units, one unit is split into its own item so that only that unit becomes
        // free.
        if (kalem.Adet > 1)
        {
            kalem = BirAdetAyir(kalem);
        }
        kalem.IkramAta(IkramTuru.SadakatOdulu, "Sadakat ödülü");
    }

    /// <summary>
    /// Splits one unit off a multi-unit item. An item with a discount is refused because AdetAta
    /// would scale the discount down while the new item would carry none.
    /// </summary>
    private SiparisKalemi BirAdetAyir(SiparisKalemi kalem)
    {
        if (!kalem.KalemIndirimi.SifirMi)
        {
            throw new DomainException("İndirim uygulanmış üründe ödül kullanılamaz. Önce indirimi kaldırın.");
        }

        var adet = kalem.Adet;
        // Consumption is split so that totals stay exact, e.g. 300 over 3 units gives 100 for the
        // single unit and 300 - 100 = 200 for the rest; even when the division is not exact, the
        // two parts still add up to the original.
        var tekSarfiyat = kalem.Sarfiyat.Select(d => d with { Miktar = d.Miktar / adet }).ToList();
        var kalanSarfiyat = kalem.Sarfiyat.Select(d => d with { Miktar = d.Miktar - d.Miktar / adet }).ToList();
        kalem.AdetAta(adet - 1, kalanSarfiyat);

        var ayrilan = new SiparisKalemi(kalem.UrunId, kalem.UrunAdi, kalem.KategoriId, kalem.BirimFiyat, 1, tekSarfiyat, kalem.Not);
        // The kitchen flag is copied so that the split unit is not sent to the kitchen again by
        // MutfagaGonder.
        if (kalem.MutfagaGonderildi)
        {
            ayrilan.MutfagaGonderildiIsaretle();
        }
        _kalemler.Add(ayrilan);
        return ayrilan;
    }

    /// <summary>Ödeme ekler; kalan sıfırlanırsa adisyon kapanır.</summary>
    public Odeme OdemeEkle(OdemeTipi tip, string altTip, Para tutar, DateTimeOffset simdi, string? posReferans = null)
    {
        AcikSart();
        if (_kalemler.Count == 0) throw new DomainException("Boş adisyon için ödeme alınamaz.");
        if (tutar.Tutar <= 0) throw new DomainException("Ödeme tutarı sıfırdan büyük olmalı.");
        // A payment above the remaining amount is rejected, so Kalan cannot go negative through
        // payments.
        if (tutar > Kalan) throw new DomainException("Ödeme, kalan tutardan fazla olamaz.");

        var odeme = new Odeme(tip, altTip, tutar, simdi, posReferans);
        _odemeler.Add(odeme);
        // A payment that exactly settles the order closes it at once.
        if (Kalan.SifirMi)
        {
            Kapat(simdi);
        }
        return odeme;
    }

    /// <summary>Tamamen ödenmiş adisyonu kapatır.</summary>
    public void Kapat(DateTimeOffset simdi)
    {
        AcikSart();
        if (_kalemler.Count == 0) throw new DomainException("Boş adisyon kapatılamaz.");
        // Kapat can also be called directly, but only when nothing is left to pay.
        if (!Kalan.SifirMi) throw new DomainException("Ödenmemiş tutar var, adisyon kapatılamaz.");

        Durum = SiparisDurumu.Odendi;
        KapanisZamani = simdi;
        var odemeOzetleri = _odemeler.Select(o => new OdemeOzeti(o.Tip, o.AltTip, o.Tutar)).ToList();
        // The event carries the final total and the stock consumption merged by stock item, along
        // with each payment's type, subtype and amount.
        Raise(new SiparisKapatildi(Id, SubeId, VardiyaId, Kanal, MasaId, MusteriId, GenelToplam, ToplamSarfiyat(), odemeOzetleri, simdi));
    }

    /// <summary>Ödeme alınmamış adisyonu iptal eder.</summary>
    public void IptalEt(string sebep, DateTimeOffset simdi)
    {
        AcikSart();
        // Cancellation is allowed only before any payment; it sets a terminal state, after which
        // AcikSart blocks every edit.
        OdemeYokSart();
        var iptalSebebi = Guard.Dolu(sebep, "İptal sebebi");
        Durum = SiparisDurumu.IptalEdildi;
        KapanisZamani = simdi;
        Raise(new SiparisIptalEdildi(Id, iptalSebebi, simdi));
    }

    /// <summary>Seçilen kalemleri yeni bir adisyona taşır.</summary>
    public Siparis Bol(IEnumerable<Guid> kalemIdleri, int yeniNo, DateTimeOffset simdi)
    {
        AcikSart();
        OdemeYokSart();
        // Duplicate ids are dropped before counting; selecting as many ids as there are items is
        // rejected, e.g. 3 ids on a 3-item order, so at least one item stays behind.
        var idler = kalemIdleri.Distinct().ToList();
        if (idler.Count == 0) throw new DomainException("Bölmek için en az bir kalem seçilmeli.");
        if (idler.Count >= _kalemler.Count) throw new DomainException("Tüm kalemler taşınamaz, en az biri kalmalı.");

        // All ids are resolved before anything moves, so an unknown id throws while both orders
        // are still unchanged.
        var tasinacak = idler.Select(KalemBul).ToList();
        // The new order copies channel, table, customer, cashier and shift, but not the basket
        // discount.
        var yeni = new Siparis(SubeId, yeniNo, Kanal, KasiyerId, VardiyaId, simdi, MasaId) { MusteriId = MusteriId };
        foreach (var kalem in tasinacak)
        {
            _kalemler.Remove(kalem);
            yeni._kalemler.Add(kalem);
        }
        return yeni;
    }

    /// <summary>Diğer adisyonun kalemlerini bu adisyona alır.</summary>
    public void Birlestir(Siparis diger)
    {
        AcikSart();
        // The other order must also be open; after the merge it is marked Birlestirildi, so
        // AcikSart blocks further edits on it.
        diger.AcikSart();
        if (ReferenceEquals(this, diger)) throw new DomainException("Adisyon kendisiyle birleştirilemez.");
        if (SubeId != diger.SubeId) throw new DomainException("Farklı şubelerin adisyonları birleştirilemez.");
        if (_odemeler.Count > 0 || diger._odemeler.Count > 0)
        {
            throw new DomainException("Ödeme alınmış adisyon birleştirilemez.");
        }

        // Only items move; the other order's basket discount is not carried over.
        _kalemler.AddRange(diger._kalemler);
        diger._kalemler.Clear();
        diger.Durum = SiparisDurumu.Birlestirildi;
    }

    /// <summary>Adisyonu bir masaya taşır.</summary>
    public void MasayaTasi(Guid masaId)
    {
        AcikSart();
        // Moving to a table always switches the channel to Masa, whatever it was before.
        MasaId = masaId;
        Kanal = SatisKanali.Masa;
    }

    /// <summary>
    /// Records a refund on one item without checking the order state; once every item has no units
    /// left to refund, the order becomes IadeEdildi.
    /// </summary>
    internal void KalemIadeKaydet(SiparisKalemi kalem, int adet, Para tutar)
    {
        kalem.IadeKaydet(adet, tutar);
        if (_kalemler.All(k => k.KalanAdet == 0))
        {
            Durum = SiparisDurumu.IadeEdildi;
        }
    }

    /// <summary>
    /// Looks up an item by id and throws when none matches, so callers never receive null.
    /// </summary>
    private SiparisKalemi KalemBul(Guid kalemId) =>
        _kalemler.FirstOrDefault(k => k.Id == kalemId) ?? throw new DomainException("Adisyon kalemi bulunamadı.");

    private void AcikSart()
    {
        if (Durum != SiparisDurumu.Acik) throw new DomainException("Adisyon açık değil.");
    }

    private void OdemeYokSart()
    {
        // Any recorded payment blocks the change, whatever its amount.
        if (_odemeler.Count > 0) throw new DomainException("Ödeme alınmış adisyonda değişiklik yapılamaz.");
    }
}

/// <summary>Sipariş kalemi.</summary>
public sealed class SiparisKalemi : Entity
{
    /// <summary>
    /// Filled from a new list in the constructor, so the caller's sequence is not shared with the
    /// item.
    /// </summary>
    private readonly List<StokDusumu> _sarfiyat;

    /// <summary>
    /// Starts with an empty consumption list so Sarfiyat is never null.
    /// </summary>
    private SiparisKalemi()
    {
        _sarfiyat = [];
    }

    /// <summary>Ürün kimliği.</summary>
    public Guid UrunId { get; private set; }

    /// <summary>Ürün adı (geriye dönük değişmez).</summary>
    public string UrunAdi { get; private set; } = default!;

    /// <summary>Ürün kategorisi.</summary>
    public Guid KategoriId { get; private set; }

    /// <summary>Birim fiyat.</summary>
    public Para BirimFiyat { get; private set; }

    /// <summary>Adet.</summary>
    public int Adet { get; private set; }

    /// <summary>Ürüne özel not.</summary>
    public string? Not { get; private set; }

    /// <summary>İkram türü.</summary>
    public IkramTuru IkramTuru { get; private set; }

    /// <summary>İkram sebebi.</summary>
    public string? IkramSebebi { get; private set; }

    /// <summary>Kalem bazlı indirim.</summary>
    public Para KalemIndirimi { get; private set; }

    /// <summary>Mutfağa gönderildi mi.</summary>
    public bool MutfagaGonderildi { get; private set; }

    /// <summary>İade edilmiş adet.</summary>
    public int IadeEdilenAdet { get; private set; }

    /// <summary>İade edilmiş tutar.</summary>
    public Para IadeEdilenTutar { get; private set; }

    /// <summary>Sarfiyat listesi.</summary>
    public IReadOnlyList<StokDusumu> Sarfiyat => _sarfiyat;

    /// <summary>Brüt tutar.</summary>
    public Para Brut => BirimFiyat * Adet;

    /// <summary>Net tutar (indirim düştükten sonra); ikram edilen kalemde sıfır.</summary>
    public Para Net => IkramTuru == IkramTuru.Yok
        ? Para.Max(Para.Sifir, Brut - KalemIndirimi)
        : Para.Sifir;

    /// <summary>İade edilmemiş adet.</summary>
    public int KalanAdet => Adet - IadeEdilenAdet;

    internal SiparisKalemi(
        Guid urunId, string urunAdi, Guid kategoriId, Para birimFiyat, int adet, IEnumerable<StokDusumu> sarfiyat, string? not)
    {
        UrunId = urunId;
        UrunAdi = urunAdi;
        KategoriId = kategoriId;
        BirimFiyat = birimFiyat;
        Adet = adet;
        _sarfiyat = [.. sarfiyat];
        Not = not;
    }

    /// <summary>Adeti güncelleyip sarfiyatını yeniden yazar; adet azalırsa kalem indirimi aynı oranda küçülür.</summary>
    internal void AdetAta(int adet, IEnumerable<StokDusumu> sarfiyat)
    {
        // The discount shrinks in proportion, e.g. 4 units with 20 off set to 2 gives 20 * (2/4) =
        // 10; the decimal cast avoids integer division to zero.
        if (adet < Adet) KalemIndirimi = KalemIndirimi * ((decimal)adet / Adet);
        Adet = adet;
        // The whole consumption list is replaced, so the caller must pass the total for the new
        // count, not a difference.
        _sarfiyat.Clear();
        _sarfiyat.AddRange(sarfiyat);
    }

    /// <summary>İndirim tutarını ayarlar.</summary>
    internal void IndirimAta(Para tutar) => KalemIndirimi = tutar;

    /// <summary>İkram durumunu ayarlar.</summary>
    internal void IkramAta(IkramTuru tur, string sebep)
    {
        // Overwrites any earlier complimentary type and reason without checks; the callers do the
        // checking.
        IkramTuru = tur;
        IkramSebebi = sebep;
    }

    /// <summary>Mutfağa gönderildi işaretler.</summary>
    internal void MutfagaGonderildiIsaretle() => MutfagaGonderildi = true;

    /// <summary>İade kaydını işler.</summary>
    internal void IadeKaydet(int adet, Para tutar)
    {
        // Refunds add up across repeated calls, and KalanAdet is derived from the running refunded
        // count.
        IadeEdilenAdet += adet;
        IadeEdilenTutar += tutar;
    }
}
