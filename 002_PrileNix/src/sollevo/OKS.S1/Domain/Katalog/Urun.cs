/*
 * Models a branch's sellable product as an aggregate that owns its recipe lines, sizes and
 * options, and derives prices and stock consumption from a customer's selection. BirimFiyatHesapla
 * and SarfiyatHesapla both check the selection through BoyBul and SecenekBul. These reject a
 * missing size or option when the product defines any, and reject ids that are not the product's
 * own. SarfiyatHesapla merges recipe lines, option add-ons and extras into one deduction per raw
 * material. OnlineDurumlariHesapla reuses it with quantity one for each compatible size/option
 * pair and compares the totals with the given stock levels.
 */
using System.Collections.Generic;
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Katalog;

/// <summary>
/// Bir şubenin satış ürünü: fiyatı, reçetesi, boyları ve seçenekleri.
/// </summary>
public sealed class Urun : AggregateRoot
{
    /// <summary>
    /// These lists are exposed only as read-only views, so they change only through the add, remove
    /// and clear methods below.
    /// </summary>
    private readonly List<ReceteKalemi> _recete = [];
    private readonly List<UrunSecenegi> _secenekler = [];
    private readonly List<Boy> _boylar = [];

    /// <summary>
    /// Creates an instance without the name and price checks that the public constructor applies.
    /// </summary>
    private Urun() { }

    public Guid SubeId { get; private set; }
    public string Ad { get; private set; } = null!;
    public Guid KategoriId { get; private set; }
    public Para Fiyat { get; private set; }
    public string? FotografYolu { get; private set; }

    /// <summary>
    /// Ekstraların virgülle birleştirilmiş Id listesi; <see cref="Ekstralar"/> bunu
    /// Id listesine çevirir.
    /// </summary>
    public string? EkstraListesi { get; private set; }
    /// <summary>
    /// Yields null when EkstraListesi is null, but an empty list for an empty string because
    /// RemoveEmptyEntries drops blanks; "a,,b" gives two ids, and Guid.Parse throws on any entry
    /// that is not a valid Guid.
    /// </summary>
    public IReadOnlyList<Guid> Ekstralar =>
        EkstraListesi is null ? null : EkstraListesi.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    /// <summary>
    /// Duplicates are dropped before joining, so A, B, A is stored as "A,B"; an empty sequence
    /// stores an empty string rather than null.
    /// </summary>
    public void EkstralariAyarla(IEnumerable<Guid> idler)
        => EkstraListesi = string.Join(",", idler.Distinct());

    public IReadOnlyList<ReceteKalemi> Recete => _recete;
    public IReadOnlyList<UrunSecenegi> Secenekler => _secenekler;
    public IReadOnlyList<Boy> Boylar => _boylar;

    /// <summary>
    /// Ürünün satışa açık olup olmadığı; yeni ürün varsayılan olarak aktiftir.
    /// </summary>
    public bool Aktif { get; private set; } = true;

    public Urun(Guid subeId, string ad, Guid kategoriId, Para fiyat)
    {
        // Only negative prices are rejected; a price of zero is accepted.
        if (fiyat.NegatifMi)
            throw new DomainException("Ürün fiyatı negatif olamaz.");
        SubeId = subeId;
        Ad = Guard.Dolu(ad, "Ürün adı");
        KategoriId = kategoriId;
        Fiyat = fiyat;
    }

    public void Duzenle(string ad, Guid kategoriId, Para fiyat)
    {
        Ad = Guard.Dolu(ad, "Ürün adı");
        KategoriId = kategoriId;
        // Name and category are assigned before the price check runs, so a negative price throws
        // after Ad and KategoriId have already changed.
        FiyatDegistir(fiyat);
    }

    /// <summary>
    /// Reçete, boy ve seçenek yapılandırmasını tek seferde boşaltır.
    /// </summary>
    public void YapilandirmayiTemizle()
    {
        _recete.Clear();
        _boylar.Clear();
        _secenekler.Clear();
    }

    public void FiyatDegistir(Para fiyat)
    {
        if (fiyat.NegatifMi)
            throw new DomainException("Ürün fiyatı negatif olamaz.");
        Fiyat = fiyat;
    }

    public void FotografAta(string yol)
        => FotografYolu = Guard.Dolu(yol, "Fotoğraf yolu");

    public void FotografKaldir() => FotografYolu = null;

    public void PasifYap() => Aktif = false;

    public void AktifYap() => Aktif = true;

    /// <summary>
    /// Zincirlenebilir; ürünün kendisini döndürür.
    /// </summary>
    public Urun ReceteKalemiEkle(ReceteKalemi kalem)
    {
        // Duplicates are not checked, so a line added twice is consumed twice by SarfiyatHesapla.
        _recete.Add(kalem);
        return this;
    }

    public Urun ReceteKalemiKaldir(ReceteKalemi kalem)
    {
        // Removing a line that is not present leaves the recipe unchanged.
        _recete.Remove(kalem);
        return this;
    }

    /// <summary>Zincirlenebilir — bkz. <see cref="ReceteKalemiEkle"/>.</summary>
    public Urun SecenekEkle(UrunSecenegi secenek)
    {
        _secenekler.Add(secenek);
        return this;
    }

    /// <summary>Zincirlenebilir — bkz. <see cref="ReceteKalemiEkle"/>.</summary>
    public Urun BoyEkle(Boy boy)
    {
        _boylar.Add(boy);
        return this;
    }

    /// <summary>
    /// Boy seçiliyse o boyun fiyatı, seçili değilse ürünün kendi <see cref="Fiyat"/>'ı
    /// taban alınır; seçilen ekstraların fiyatları adetleriyle çarpılıp eklenir.
    /// Boy, seçilen seçenekle uyumlu olmalıdır.
    /// </summary>
    public Para BirimFiyatHesapla(UrunSecimi secim)
    {
        // The result is discarded; the call only validates, throwing when options exist but none
        // is chosen or the id belongs to another product.
        SecenekBul(secim.SecenekId);
        var boy = BoyBul(secim.BoyId);
        // With no sizes defined boy is null, so compatibility is checked only for products that
        // have sizes.
        if (boy is not null && !boy.SecenekleUyumlu(secim.SecenekId))
            throw new DomainException($"{boy.Ad} bu seçenekte satılmıyor.");
        // A size price replaces the product price instead of adding to it; size 50 plus one extra
        // priced 5 with Adet 2 gives 60.
        Para toplam = boy is null ? Fiyat : boy.Fiyat;
        if (secim.Ekstralar is not null)
            foreach (var e in secim.Ekstralar)
            {
                if (e.Adet <= 0)
                    throw new DomainException("Ekstra adedi sıfırdan büyük olmalı.");
                toplam += e.Ekstra.Fiyat * e.Adet;
            }
        // The sum is checked again because extra prices are added without a sign check of their
        // own.
        if (toplam.NegatifMi)
            throw new DomainException("Ürün fiyatı negatif olamaz.");
        return toplam;
    }

    /// <summary>
    /// Seçime göre geçerli reçete kalemleri, seçeneğin ek malzemeleri ve ekstralar
    /// üzerinden stoktan düşülecek miktarları hesaplar. Aynı hammadde birden çok kez
    /// geçerse miktarlar toplanır; birim olarak ilk kalemin birimi korunur.
    /// </summary>
    public IReadOnlyList<StokDusumu> SarfiyatHesapla(UrunSecimi secim, int adet)
    {
        if (adet <= 0)
            throw new DomainException("Adet sıfırdan büyük olmalı.");

        // Called only to validate the size; consumption depends on it through each recipe line's
        // Gecerli filter.
        BoyBul(secim.BoyId);
        var secenek = SecenekBul(secim.SecenekId);

        var toplam = new Dictionary<Guid, StokDusumu>();

        // The first occurrence fixes the unit, and later ones add only their quantity; 100 from
        // the recipe plus 20 from an extra gives 120 in the recipe line's unit.
        void Ekle(Guid hammaddeId, decimal miktar, Birim birim)
        {
            if (toplam.TryGetValue(hammaddeId, out var mevcut))
            {
                toplam[hammaddeId] = mevcut with { Miktar = mevcut.Miktar + miktar };
            }
            else
            {
                toplam[hammaddeId] = new StokDusumu(hammaddeId, miktar, birim);
            }
        }

        // Only lines whose Gecerli accepts the selected size and option are consumed.
        foreach (var kalem in _recete.Where(k => k.Gecerli(secim.BoyId, secim.SecenekId)))
        {
            // Kalemin hammaddesi alternatiflerinden biriyle değiştirildiyse tüketim
            // o hammadde üzerinden gider.
            var tuketilenHammaddeId = kalem.HammaddeId;
            // Substitutions are keyed by recipe line Id; a line without an entry consumes its own
            // raw material.
            if (secim.MalzemeDegisimleri is not null
                && secim.MalzemeDegisimleri.TryGetValue(kalem.Id, out var secilenHammaddeId))
            {
                if (!kalem.Alternatifler.Contains(secilenHammaddeId))
                    throw new DomainException(
                        "Seçilen malzeme bu reçete kalemi için tanımlı alternatiflerden biri değil.");
                tuketilenHammaddeId = secilenHammaddeId;
            }

            Ekle(tuketilenHammaddeId, kalem.Miktar * adet, kalem.Birim);
        }

        if (secenek is not null)
            foreach (var kalem in secenek.EkMalzemeler)
                Ekle(kalem.HammaddeId, kalem.Miktar * adet, kalem.Birim);

        if (secim.Ekstralar is not null)
            foreach (var e in secim.Ekstralar)
            {
                if (e.Adet <= 0)
                    throw new DomainException("Ekstra adedi sıfırdan büyük olmalı.");
                // Extras scale twice, by their own count and by the product quantity: 10 per
                // extra, Adet 2, adet 3 gives 60.
                Ekle(e.Ekstra.HammaddeId, e.Ekstra.Miktar * e.Adet * adet, e.Ekstra.Birim);
            }

        return toplam.Values.ToList();
    }

    /// <summary>
    /// Verilen stok miktarlarına (stok kalemi Id → mevcut miktar) göre her uyumlu boy/seçenek
    /// birleşimi için ürünün bir adet satılıp satılamayacağını hesaplar. Satılamıyorsa,
    /// mevcut miktarı yetmeyen ilk stok kalemi neden olarak döner.
    /// </summary>
    public IReadOnlyList<OnlineUrunDurumu> OnlineDurumlariHesapla(IReadOnlyDictionary<Guid, decimal> stoklar)
    {
        // A product without sizes or options gets a single null entry, so the nested loops still
        // run once and produce the full cross product otherwise.
        var boyler = _boylar.Count > 0 ? _boylar.Select(b => (Guid?)b.Id).ToList() : [null];
        var secenekler = _secenekler.Count > 0 ? _secenekler.Select(s => (Guid?)s.Id).ToList() : [null];

        var sonuc = new List<OnlineUrunDurumu>();
        foreach (var boyId in boyler)
        {
            var boy = BoyBul(boyId);
            foreach (var secenekId in secenekler)
            {
                // Incompatible pairs are skipped and produce no status row at all.
                if (boy is not null && !boy.SecenekleUyumlu(secenekId))
                    continue;
                // No substitutions or extras are passed, so this is the base consumption of one
                // unit.
                var sarfiyat = SarfiyatHesapla(new UrunSecimi(boyId, secenekId), 1);
                Guid? neden = null;
                foreach (var s in sarfiyat)
                {
                    // Stock items absent from the dictionary count as zero, so any required but
                    // unlisted item blocks the sale.
                    var mevcut = stoklar.TryGetValue(s.StokKalemiId, out var m) ? m : 0m;
                    if (mevcut < s.Miktar)
                    {
                        neden = s.StokKalemiId;
                        break;
                    }
                }
                // An inactive product is reported unavailable even when neden stays null.
                sonuc.Add(new OnlineUrunDurumu(Id, Ad, boyId, secenekId, Aktif && neden is null, neden));
            }
        }
        return sonuc;
    }

    private Boy? BoyBul(Guid? boyId)
    {
        // A null size is accepted only when the product defines no sizes.
        if (boyId is null)
        {
            if (_boylar.Count > 0)
                throw new DomainException("Bu ürün için boy seçilmeli.");
            return null;
        }
        var boy = _boylar.FirstOrDefault(b => b.Id == boyId.Value);
        if (boy is null)
            throw new DomainException("Seçilen boy bu ürüne ait değil.");
        return boy;
    }

    private UrunSecenegi? SecenekBul(Guid? secenekId)
    {
        // Mirrors BoyBul: null is valid only when the product has no options.
        if (secenekId is null)
        {
            if (_secenekler.Count > 0)
                throw new DomainException("Bu ürün için seçenek seçilmeli.");
            return null;
        }
        var secenek = _secenekler.FirstOrDefault(s => s.Id == secenekId.Value);
        if (secenek is null)
            throw new DomainException("Seçilen seçenek bu ürüne ait değil.");
        return secenek;
    }
}
