/*
 * Tracks one cashier's shift at a branch: the opening cash, sales and refund totals per payment
 * key, and manual cash movements, all folded into the expected drawer cash. Ac creates an open
 * shift. While the shift is open, SatisKaydet, IadeKaydet and the cash movement methods add to it,
 * and each of them passes through AcikSart. Kapat compares the system figures with the counted
 * amounts key by key, stores the report and closes the shift, so every later mutating call throws.
 */
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Satis;

namespace PrileNix.Domain.Kasa;

public sealed class Vardiya : AggregateRoot
{
    /// <summary>
    /// The cash key, shared by the sales and refund dictionaries and by the counted amounts given
    /// to Kapat; its system figure is always BeklenenNakit.
    /// </summary>
    public const string NakitAnahtari = "Nakit";

    /// <summary>
    /// Running totals per payment key, added to on each sale or refund; a key that is not there
    /// reads as zero through Al.
    /// </summary>
    private readonly Dictionary<string, Para> _satislar = new();
    private readonly Dictionary<string, Para> _iadeler = new();
    private readonly List<NakitHareketi> _nakitHareketleri = new();

    private Vardiya() { }

    public Guid SubeId { get; private set; }
    public Guid KasiyerId { get; private set; }
    public Para AcilisNakdi { get; private set; }
    public DateTimeOffset AcilisZamani { get; private set; }
    public DateTimeOffset? KapanisZamani { get; private set; }
    public VardiyaDurumu Durum { get; private set; }

    /// Bu vardiyada kaç sipariş ödendi (adet).
    public int SatisAdedi { get; private set; }

    /// Gün sonu hesabının dökümü. Vardiya kapanmadan önce boş durur.
    public GunSonuRaporu? Rapor { get; private set; }

    public IReadOnlyDictionary<string, Para> Satislar => _satislar;
    public IReadOnlyDictionary<string, Para> Iadeler => _iadeler;
    public IReadOnlyList<NakitHareketi> NakitHareketleri => _nakitHareketleri;

    /// <summary>
    /// Durum is not set here, so a new shift starts as Acik, the enum's first and default value.
    /// </summary>
    private Vardiya(Guid subeId, Guid kasiyerId, Para acilisNakdi, DateTimeOffset zaman)
    {
        SubeId = subeId;
        KasiyerId = kasiyerId;
        AcilisNakdi = acilisNakdi;
        AcilisZamani = zaman;
    }

    public static Vardiya Ac(Guid subeId, Guid kasiyerId, Para acilisNakdi, DateTimeOffset simdi)
    {
        if (acilisNakdi.NegatifMi)
            throw new DomainException("Açılış nakdi negatif olamaz.");

        var vardiya = new Vardiya(subeId, kasiyerId, acilisNakdi, simdi);
        vardiya.Raise(new VardiyaAcildi(vardiya.Id, kasiyerId, acilisNakdi, simdi));
        return vardiya;
    }

    /// <summary>
    /// Both totals cover every payment key, cash included.
    /// </summary>
    public Para ToplamSatis => Para.Topla(_satislar.Values);
    public Para ToplamIade => Para.Topla(_iadeler.Values);

    // "Nakit" sayacı yalnız satışlar ve iadelerle değil, elle yapılan hareketlerle de değişir.
    private Para NakitGiris =>
        Para.Topla(_nakitHareketleri.Where(h => h.Tur == NakitHareketTuru.Giris).Select(h => h.Tutar));
    private Para NakitCikis =>
        Para.Topla(_nakitHareketleri.Where(h => h.Tur == NakitHareketTuru.Cikis).Select(h => h.Tutar));
    private Para AraKasaToplami =>
        Para.Topla(_nakitHareketleri.Where(h => h.Tur == NakitHareketTuru.AraKasa).Select(h => h.Tutar));

    // Ara kasa nakdi de burada düşüyor: o para kasadan çıkıp başka yere gidiyor.
    public Para BeklenenNakit =>
        AcilisNakdi
        + Al(_satislar, NakitAnahtari)
        + NakitGiris
        - NakitCikis
        - AraKasaToplami
        - Al(_iadeler, NakitAnahtari);

    /// Gün sonunda karşılaştırılan tüm anahtarlar: nakit (BeklenenNakit) + diğer her
    /// ödeme anahtarı (satış eksi iade).
    public IReadOnlyDictionary<string, Para> SistemTutarlari()
    {
        // Example: opening 100, cash sales 250, a 30 cash-in, a 40 cash-out, 50 to ara kasa and a
        // 20 cash refund give 100+250+30-40-50-20 = 270 for the cash key.
        var sonuc = new Dictionary<string, Para> { [NakitAnahtari] = BeklenenNakit };

        // The cash key is skipped because it is already set; a key that only has refunds comes out
        // negative.
        foreach (var anahtar in _satislar.Keys.Concat(_iadeler.Keys))
        {
            if (!sonuc.ContainsKey(anahtar))
                sonuc[anahtar] = Al(_satislar, anahtar) - Al(_iadeler, anahtar);
        }

        return sonuc;
    }

    public void SatisKaydet(IEnumerable<OdemeOzeti> odemeler)
    {
        AcikSart();

        // Each payment adds to its own key, so a split bill of 60 cash and 40 card raises both
        // totals, while SatisAdedi grows by one per call, not per payment.
        foreach (var odeme in odemeler)
            _satislar[odeme.Anahtar] = Al(_satislar, odeme.Anahtar) + odeme.Tutar;

        SatisAdedi++;
    }

    public void IadeKaydet(OdemeTipi tip, string? altTip, Para tutar)
    {
        AcikSart();
        // Refunds must be above zero, so the refund totals only grow.
        if (tutar.Tutar <= 0m) throw new DomainException("İade tutarı sıfırdan büyük olmalı.");
        var anahtar = OdemeAnahtari.Olustur(tip, altTip);
        _iadeler[anahtar] = Al(_iadeler, anahtar) + tutar;
    }

    /// Sebep zorunludur.
    public NakitHareketi NakitGirisi(Para tutar, string? sebep, string? aciklama, Guid kullaniciId, DateTimeOffset simdi)
        => HareketEkle(NakitHareketTuru.Giris, tutar, sebep, aciklama, kullaniciId, simdi);

    /// Çıkarken kasada olandan fazlası alınamaz.
    public NakitHareketi NakitCikisi(Para tutar, string? sebep, string? aciklama, Guid kullaniciId, DateTimeOffset simdi)
    {
        // The balance check runs before HareketEkle's open-shift and positive-amount checks, so on
        // a closed shift an amount above BeklenenNakit fails with the not-enough-cash error first.
        KasadaYeterliSart(tutar);
        return HareketEkle(NakitHareketTuru.Cikis, tutar, sebep, aciklama, kullaniciId, simdi);
    }

    /// Ara kasaya da kasada olandan fazlası aktarılamaz.
    public NakitHareketi AraKasa(Para tutar, string? aciklama, Guid kullaniciId, DateTimeOffset simdi)
    {
        KasadaYeterliSart(tutar);
        // Ara kasa moves get a fixed reason, so the caller does not supply one.
        return HareketEkle(NakitHareketTuru.AraKasa, tutar, "Ara kasa", aciklama, kullaniciId, simdi);
    }

    /// Sistem tutarlarının tamamı (nakit dahil) sayılan tutarlarla karşılaştırılıp rapora giriyor.
    public GunSonuRaporu Kapat(IReadOnlyDictionary<string, Para> sayilan, DateTimeOffset simdi, Para? hesabaAktarilan = null)
    {
        AcikSart();

        // With no amount given, nothing is transferred.
        Para aktarilan = hesabaAktarilan ?? Para.Sifir;
        if (aktarilan.NegatifMi)
            throw new DomainException("Hesaba aktarılan tutar negatif olamaz.");

        // Yalnız nakit aktarılır; bu yüzden üst sınır da yalnızca nakte karşı tutar.
        Para sayilanNakit = sayilan.TryGetValue(NakitAnahtari, out var n) ? n : Para.Sifir;
        if (aktarilan > sayilanNakit)
            throw new DomainException("Hesaba aktarılan tutar, saydığınız nakitten fazla olamaz.");

        // Counted cash minus aktarilan: with 500 counted and 200 aktarilan, the report carries 200
        // and 300.
        Para hesabaAktarilanTutar = sayilanNakit - aktarilan;

        // Nakit (BeklenenNakit) + satış, iade ve sayılan tüm ödeme anahtarları.
        var anahtarlar = new List<string> { NakitAnahtari };
        // Keys keep first-seen order, cash first, then sales, refund and counted keys with
        // duplicates dropped; a key that was counted but never sold still gets a line with a
        // system amount of zero.
        foreach (var a in _satislar.Keys.Concat(_iadeler.Keys).Concat(sayilan.Keys))
            if (!anahtarlar.Contains(a)) anahtarlar.Add(a);

        var satirlar = new List<GunSonuSatiri>();
        foreach (var anahtar in anahtarlar)
        {
            Para sistem = anahtar == NakitAnahtari ? BeklenenNakit : Al(_satislar, anahtar) - Al(_iadeler, anahtar);
            Para girilen = sayilan.TryGetValue(anahtar, out var g) ? g : Para.Sifir;
            // Fark is counted minus system, so a count of 125 against 130 expected gives -5, a
            // shortage.
            satirlar.Add(new GunSonuSatiri(anahtar, sistem, girilen, girilen - sistem));
        }

        // Each total sums its column over every line, cash included.
        var rapor = new GunSonuRaporu(
            satirlar,
            Para.Topla(satirlar.Select(s => s.Sistem)),
            Para.Topla(satirlar.Select(s => s.Girilen)),
            Para.Topla(satirlar.Select(s => s.Fark)),
            aktarilan,
            hesabaAktarilanTutar);
        // Nothing in the class sets the shift back to open, so after this AcikSart blocks every
        // further sale, refund, movement and Kapat.
        Rapor = rapor;
        Durum = VardiyaDurumu.Kapali;
        KapanisZamani = simdi;
        Raise(new VardiyaKapatildi(Id, SubeId, rapor.ToplamFark, simdi));
        return rapor;
    }
    private NakitHareketi HareketEkle(NakitHareketTuru tur, Para tutar, string? sebep, string? aciklama, Guid kullaniciId, DateTimeOffset simdi)
    {
        AcikSart();
        if (tutar.Tutar <= 0m) throw new DomainException("Tutar sıfırdan büyük olmalı.");
        // Every movement gets a fresh id and must have a reason, checked with Guard.Dolu.
        var hareket = new NakitHareketi(Guid.NewGuid(), tur, tutar, Guard.Dolu(sebep, "Sebep"), aciklama, kullaniciId, simdi);
        _nakitHareketleri.Add(hareket);
        return hareket;
    }

    /// Hem çıkarken hem ara kasada tutar şu an kasada olandan fazlası mı diye tek noktada sorar.
    private void KasadaYeterliSart(Para tutar)
    {
        if (tutar > BeklenenNakit)
            throw new DomainException("Kasada yeterli nakit yok.");
    }

    /// <summary>
    /// Missing keys read as zero, so lookups never throw and a new key can be summed straight away.
    /// </summary>
    private static Para Al(Dictionary<string, Para> sozluk, string anahtar)
        => sozluk.TryGetValue(anahtar, out var p) ? p : Para.Sifir;

    private void AcikSart()
    {
        if (Durum != VardiyaDurumu.Acik) throw new DomainException("Vardiya kapalı.");
    }
}
