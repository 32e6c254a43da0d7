/*
 * Models a delivery-platform order inside one branch, created by Olustur in state Yeni. Staff
 * actions move it along Yeni → Hazirlaniyor → Hazir → YolaCikti → Teslim and throw DomainException
 * on a wrong state. The last two steps apply only when the branch's own courier delivers. Platform
 * reports arrive through PlatformDurumunuIsle, which ignores invalid moves instead of throwing.
 * Once Durum is Teslim or Iptal, Bitti is true and the order no longer changes state.
 */
namespace PrileNix.Domain.Online;

using PrileNix.Domain.Ortak;

/// <summary>
/// Trendyol Yemek / Getir Yemek'ten gelen sipariş.
/// </summary>
public sealed class OnlineSiparis : AggregateRoot
{
    private readonly List<OnlineKalem> _kalemler = [];

    /// <summary>
    /// Olustur calls this constructor and fills the non-nullable strings in its object initializer.
    /// </summary>
    private OnlineSiparis() { _kalemler = []; DisKimlik = null!; SiparisKodu = null!; MusteriAdi = null!; Gun = null!; }

    public Guid SubeId { get; private set; }
    public OnlinePlatform Platform { get; private set; }
    /// <summary>Platformun siparişe verdiği kimlik.</summary>
    public string DisKimlik { get; private set; } = null!;
    public string? MagazaKimlik { get; private set; }
    public string SiparisKodu { get; private set; } = null!;
    public string? SiparisNo { get; private set; }
    public string MusteriAdi { get; private set; } = null!;
    public string? Telefon { get; private set; }
    public string? Adres { get; private set; }
    public string? MusteriNotu { get; private set; }
    public string? OdemeMetni { get; private set; }
    public Para Toplam { get; private set; }
    public Para TeslimatUcreti { get; private set; }
    public bool GelAl { get; private set; }
    public bool KendiKurye { get; private set; }
    public OnlineDurum Durum { get; private set; }
    public int? HazirlamaDakika { get; private set; }
    public string? IptalNedeni { get; private set; }
    /// <summary>Platformun ham durum kodu — yalnız görünsün.</summary>
    public string? DisDurum { get; private set; }
    public DateTimeOffset OlusturmaZamani { get; private set; }
    public DateTimeOffset GuncellemeZamani { get; private set; }
    public DateTimeOffset? KabulZamani { get; private set; }
    /// <summary>Kendi kuryemiz teslim ediyorsa hangi kurye.</summary>
    public Guid? KuryeId { get; private set; }
    public string? KuryeAdi { get; private set; }
    public DateTimeOffset? YolaCikisZamani { get; private set; }
    public DateTimeOffset? TeslimZamani { get; private set; }
    /// <summary>Yerel gün (UTC değil).</summary>
    public string Gun { get; private set; } = null!;
    /// <summary>Fişi yazdırıldı (ya da denendi); bir daha yazdırılmaz.</summary>
    public bool Yazdirildi { get; private set; }
    /// <summary>Platformdan gelen iptali kasada görüldü.</summary>
    public bool IptalGoruldu { get; private set; }

    public IReadOnlyList<OnlineKalem> Kalemler => _kalemler;
    public bool Bitti => Durum is OnlineDurum.Teslim or OnlineDurum.Iptal;

    /// <summary>Yeni gelen sipariş — henüz kabul edilmedi.</summary>
    public static OnlineSiparis Olustur(
        Guid subeId,
        OnlinePlatform platform,
        string disKimlik,
        string? magazaKimlik,
        string siparisKodu,
        string? siparisNo,
        string musteriAdi,
        string? telefon,
        string? adres,
        string? musteriNotu,
        string? odemeMetni,
        Para toplam,
        Para teslimatUcreti,
        bool gelAl,
        bool kendiKurye,
        IEnumerable<OnlineKalem> kalemler,
        DateTimeOffset olusturma,
        string? disDurum = null,
        int? hazirlamaDk = null)
    {
        // A blank code falls back to siparisNo, then to "?": code "  " with number "A12" gives
        // "A12", and with no number gives "?". A blank customer name becomes "Müşteri". Gun is the
        // date of olusturma in the machine's time zone, so a late UTC instant can land on the next
        // local day. A platform estimate of 0 or less is stored as null.
        var siparis = new OnlineSiparis
        {
            SubeId = subeId,
            Platform = platform,
            DisKimlik = Guard.Dolu(disKimlik, "Sipariş kimliği"),
            MagazaKimlik = magazaKimlik,
            SiparisKodu = string.IsNullOrWhiteSpace(siparisKodu) ? siparisNo ?? "?" : siparisKodu.Trim(),
            SiparisNo = siparisNo,
            MusteriAdi = string.IsNullOrWhiteSpace(musteriAdi) ? "Müşteri" : musteriAdi.Trim(),
            Telefon = telefon,
            Adres = adres,
            MusteriNotu = musteriNotu,
            OdemeMetni = odemeMetni,
            Toplam = toplam,
            TeslimatUcreti = teslimatUcreti,
            GelAl = gelAl,
            KendiKurye = kendiKurye,
            OlusturmaZamani = olusturma,
            GuncellemeZamani = olusturma,
            DisDurum = disDurum,
            // Platformun kendi tahmini hazırlık süresi varsa onu kullan.
            HazirlamaDakika = hazirlamaDk is > 0 ? hazirlamaDk : null,
            Gun = olusturma.ToLocalTime().ToString("yyyy-MM-dd"),
            Durum = OnlineDurum.Yeni
        };
        // Items are copied as given, and an empty sequence is accepted.
        siparis._kalemler.AddRange(kalemler);
        return siparis;
    }

    /// <summary>
    /// Platform bir durum bildirdi — yerel duruma çevrilir; biten siparişe ve geri "Yeni"ye dokunulmaz.
    /// </summary>
    public void PlatformDurumunuIsle(OnlineDurum yeni, string? disDurum, DateTimeOffset guncelleme, string? iptalNedeni = null)
    {
        // The raw platform code is stored even when the transition below is ignored, so the
        // displayed code stays current.
        DisDurum = disDurum;
        // The timestamp only moves forward, so a late-arriving older report cannot roll it back.
        if (guncelleme > GuncellemeZamani) GuncellemeZamani = guncelleme;
        // A repeated state is a no-op, and a finished order stays finished; for example, a
        // platform cancel after Teslim is dropped.
        if (Bitti || yeni == Durum) return;
        // The order never returns to Yeni. Any other reported state is applied as is.
        if (yeni == OnlineDurum.Yeni) return;
        Durum = yeni;
        if (yeni == OnlineDurum.Iptal)
        {
            // Fills in a default reason when the platform sends none.
            IptalNedeni = iptalNedeni ?? "Platform tarafından iptal edildi";
        }
        // Operatör kabul etmeden platform hazırlanıyor bildirdiyse KabulZamani yine de dolsun.
        if (yeni == OnlineDurum.Hazirlaniyor && KabulZamani is null)
        {
            // Uses the report's timestamp as the acceptance time when the platform moved the order
            // forward first.
            KabulZamani = guncelleme;
        }
    }

    /// <summary>
    /// Sets a one-way flag; nothing here clears it.
    /// </summary>
    public void YazdirildiIsaretle() => Yazdirildi = true;

    /// <summary>
    /// Sets a one-way flag; nothing here clears it.
    /// </summary>
    public void IptalGorulduIsaretle() => IptalGoruldu = true;

    /// <summary>Mutfak/şube tarafında hâlâ bir aksiyon bekleyen sipariş</summary>
    public bool EylemBekliyor => Durum == OnlineDurum.Yeni;

    /// <summary>Mutfak kabul etti + tahmini hazırlama süresi platforma gidiyor</summary>
    public void KabulEdildi(int hazirlamaDk, DateTimeOffset simdi)
    {
        // Accepting is allowed only from Yeni. If a platform report already moved the order to
        // Hazirlaniyor, this throws.
        if (Durum != OnlineDurum.Yeni) throw new DomainException("Yalnızca yeni sipariş kabul edilebilir.");
        // The bounds are inclusive, so 0 or 181 throws. A valid value replaces any platform
        // estimate stored by Olustur.
        if (hazirlamaDk is < 1 or > 180) throw new DomainException("Hazırlama süresi 1 ile 180 dakika arasında olmalı.");
        Durum = OnlineDurum.Hazirlaniyor;
        HazirlamaDakika = hazirlamaDk;
        KabulZamani = simdi;
        GuncellemeZamani = simdi;
    }

    /// <summary>Hazırlanıyor durumundan hazır durumuna geç</summary>
    public void HazirOldu(DateTimeOffset simdi)
    {
        // Hazir can be reached only from Hazirlaniyor.
        if (Durum != OnlineDurum.Hazirlaniyor) throw new DomainException("Önce siparişi kabul etmelisiniz.");
        Durum = OnlineDurum.Hazir;
        GuncellemeZamani = simdi;
    }

    /// <summary>Hazır siparişi kendi kuryemize ata.</summary>
    public void KuryeAta(Guid kuryeId, string kuryeAdi)
    {
        if (!KendiKurye) throw new DomainException("Bu siparişi platformun kuryesi teslim eder; kurye atanamaz.");
        // Calling again in either state replaces the earlier courier. Neither Durum nor
        // GuncellemeZamani changes here.
        if (Durum is not (OnlineDurum.Hazirlaniyor or OnlineDurum.Hazir))
            throw new DomainException("Kurye yalnızca hazırlanan ya da hazır sipariş için seçilebilir.");
        KuryeId = kuryeId;
        KuryeAdi = Guard.Dolu(kuryeAdi, "Kurye adı");
    }

    /// <summary>Kurye siparişi aldı, yola çıktı</summary>
    public void YolaCikti(DateTimeOffset simdi)
    {
        if (!KendiKurye) throw new DomainException("Bu siparişi platformun kuryesi teslim eder; yola çıkış bildirimi gerekmez.");
        // Only the state is checked; no courier needs to be assigned first.
        if (Durum != OnlineDurum.Hazir) throw new DomainException("Sipariş hazır olmadan yola çıkamaz.");
        Durum = OnlineDurum.YolaCikti;
        YolaCikisZamani = simdi;
        GuncellemeZamani = simdi;
    }

    /// <summary>Sipariş teslim edildi</summary>
    public void TeslimEdildi(DateTimeOffset simdi)
    {
        if (!KendiKurye) throw new DomainException("Bu siparişin teslimini platform kendisi işler.");
        // Delivery must follow YolaCikti, which in turn requires KendiKurye.
        if (Durum != OnlineDurum.YolaCikti) throw new DomainException("Sipariş yola çıkmadan teslim edilemez.");
        Durum = OnlineDurum.Teslim;
        TeslimZamani = simdi;
        GuncellemeZamani = simdi;
    }

    /// <summary>Platform ya da şube iptal etti (sebebi zorunlu)</summary>
    public void IptalEdildi(string neden, DateTimeOffset simdi)
    {
        // Any unfinished state, including Yeni, can be cancelled, whether or not the order uses
        // the branch's own courier.
        if (Bitti) throw new DomainException("Bitmiş sipariş iptal edilemez.");
        Durum = OnlineDurum.Iptal;
        IptalNedeni = Guard.Dolu(neden, "İptal nedeni");
        GuncellemeZamani = simdi;
    }
}
