using System.Linq;
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Kimlik;

/// <summary>Kullanıcı — PIN ile hızlı giriş; mola sonrası PIN ile geri dönüş.</summary>
public sealed class Kullanici : AggregateRoot
{
    public const int EnFazlaYanlisDeneme = 5;
    public static readonly TimeSpan KilitSuresi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Yöneticinin verdiği geçici PIN'in geçerlilik süresi.
    /// Kullanıcı bu süre içinde geçici PIN ile girer; sonra yeni (kalıcı) PIN belirlemek zorundadır.
    /// </summary>
    public static readonly TimeSpan GeciciPinOmru = TimeSpan.FromHours(24);

    private string _pinHash;
    private string? _sifreHash;
    private Kullanici() { }

    /// <summary>Kullanıcı aktif mi? (Patron hariç pasif yapılabilir.)</summary>
    public bool Aktif { get; private set; } = true;
    public Guid SubeId { get; private set; }
    public string Ad { get; private set; }
    /// <summary>PIN ekranında karta basınca görünür.</summary>
    public string KullaniciAdi { get; private set; }
    public RolTuru Rol { get; private set; }

    /// <summary>Sahip/patron hesabı. Her zaman Yönetici rolünde tutulur; tüm yetkiler
    /// varsayılan olarak vardır ve sonradan kapatılamaz.</summary>
    public bool Patron { get; private set; }

    /// <summary>Bu kullanıcıya özel ekran yetki listesi.
    /// Null ise rolden gelen varsayılan şablon geçerlidir.</summary>
    public string? YetkiListesi { get; private set; }

    /// <summary>Ekran yetki kümesi (açık atanmışsa o, yoksa rol şablonu).</summary>
    public IReadOnlySet<EkranYetkisi> Yetkiler => YetkiListesi is null
        ? EkranYetkileri.Sablon(Rol)
        : EkranYetkileri.Oku(YetkiListesi);

    /// <summary>Bu kullanıcı belirtilen ekranı açabilir mi? Patron'da her zaman evet.</summary>
    public bool YetkiliMi(EkranYetkisi yetki) => Patron || Yetkiler.Contains(yetki);

    /// <summary>Yöneticinin belirlediği kişisel yetki listesini yaz. Patron'un listesi
    /// kısıtlanamaz (her zaman tüm yetkiler).</summary>
    public void YetkileriAyarla(IEnumerable<EkranYetkisi> yetkiler)
    {
        if (Patron)
            throw new DomainException("Patron hesabının yetkileri kısıtlanamaz.");
        YetkiListesi = EkranYetkileri.Yaz(yetkiler);
    }

    /// <summary>Bu kullanıcıyı Patron yapar. Rol Yönetici olarak set edilir ve kişisel
    /// yetki listesi temizlenir.</summary>
    public void PatronYap()
    {
        Rol = RolTuru.Yonetici;
        Patron = true;
        YetkiListesi = null;
    }

    /// <summary>Ardışık hatalı PIN sayısı (kilitlenme için).</summary>
    public int YanlisPinSayisi { get; private set; }
    /// <summary>Hatalı PIN deneme sonucu tutulan geçici kilit bitiş anı (UTC); yoksa kilit yok.</summary>
    public DateTimeOffset? KilitBitisi { get; private set; }
    /// <summary>Bu PIN yönetici tarafından sıfırlandı; kullanıcı sonraki girişte kalıcı PIN belirlemek zorunda.</summary>
    public bool PinDegismeli { get; private set; }
    /// <summary>Geçici PIN'in süresi dolma anı (UTC). Null ise geçici PIN aktif değil.</summary>
    public DateTimeOffset? GeciciPinBitisi { get; private set; }

    public static Kullanici Olustur(Guid subeId, string ad, string kullaniciAdi,
        RolTuru rol, string pin, IParolaHasher hasher)
    {
        Guard.Dolu(ad, "Ad");
        Guard.Dolu(kullaniciAdi, "Kullanıcı adı");
        PinKurali.Dogrula(pin);
        return new Kullanici(subeId, ad.Trim(), kullaniciAdi.Trim().ToLowerInvariant(), rol,
            hasher.Hashle(pin));
    }

    private Kullanici(Guid subeId, string ad, string kullaniciAdi, RolTuru rol, string pinHash)
    {
        SubeId = subeId;
        Ad = ad;
        KullaniciAdi = kullaniciAdi;
        Rol = rol;
        _pinHash = pinHash;
    }

    /// <summary>Kullanıcı şu an kilitli mi (çok fazla hatalı deneme sonrası)?</summary>
    public bool KilitliMi(DateTimeOffset simdi) => KilitBitisi.HasValue && simdi < KilitBitisi.Value;

    /// <summary>PIN ile giriş denemesi; başarılıysa true, değilse false (kilit/geçici PIN kuralları uygulanır).</summary>
    public bool PinIleGirisYap(string pin, IParolaHasher hasher, DateTimeOffset simdi)
    {
        if (!Aktif) throw new DomainException("Kullanıcı pasif.");

        if (KilitliMi(simdi))
            throw new DomainException("Çok fazla yanlış deneme. Giriş geçici olarak kilitli.");

        if (PinDegismeli && GeciciPinBitisi.HasValue && simdi > GeciciPinBitisi.Value)
            throw new DomainException("Geçici PIN'in süresi doldu. Yöneticiden yeni PIN iste.");

        if (hasher.Dogrula(_pinHash, pin))
        {
            YanlisPinSayisi = 0;
            KilitBitisi = null;
            return true;
        }

        YanlisPinSayisi++;
        if (YanlisPinSayisi >= EnFazlaYanlisDeneme)
        {
            YanlisPinSayisi = 0;
            KilitBitisi = simdi + KilitSuresi;
            Raise(new KullaniciKilitlendi(Id, KullaniciAdi, KilitBitisi.Value, simdi));
        }
        return false;
    }

    public bool PinDogruMu(string pin, IParolaHasher hasher, DateTimeOffset simdi)
    {
        if (!Aktif || KilitliMi(simdi)) return false;
        if (PinDegismeli && GeciciPinBitisi.HasValue && simdi > GeciciPinBitisi.Value) return false; // geçici PIN süresi doldu
        return hasher.Dogrula(_pinHash, pin);
    }

    /// <summary>Kullanıcı kendi PIN'ini değiştirir; eski PIN doğrulanmalı. Aynı zamanda yönetici tarafından
    /// verilmiş geçici PIN'in süresini sıfırlar ve zorunlu değiştirme bayrağını indirir.</summary>
    public void PinDegistir(string eskiPin, string yeniPin, IParolaHasher hasher)
    {
        if (!hasher.Dogrula(_pinHash, eskiPin))
            throw new DomainException("Mevcut PIN yanlış.");
        PinKurali.Dogrula(yeniPin);
        if (hasher.Dogrula(_pinHash, yeniPin))
            throw new DomainException("Yeni PIN eskisiyle aynı olamaz.");
        _pinHash = hasher.Hashle(yeniPin);
        PinDegismeli = false;
        GeciciPinBitisi = null;
    }

    /// <summary>Yönetici, kullanıcının PIN'ini geçici bir değerle sıfırlar; kullanıcı süre içinde kendisiyle güncellemek zorundadır.</summary>
    public void GeciciPinVer(string geciciPin, Guid yoneticiId, IParolaHasher hasher, DateTimeOffset simdi)
    {
        PinKurali.FormatDogrula(geciciPin); // yönetici atadığı için değersel kuraldan muaf; sadece format
        _pinHash = hasher.Hashle(geciciPin);
        PinDegismeli = true;
        GeciciPinBitisi = simdi + GeciciPinOmru;
        YanlisPinSayisi = 0;
        KilitBitisi = null;
        Raise(new PinSifirlandi(Id, yoneticiId, simdi));
    }

    /// <summary>Yönetici kilidi manuel açar (ör. kullanıcı unuttu).</summary>
    public void KilidiAc()
    {
        YanlisPinSayisi = 0;
        KilitBitisi = null;
    }

    /// <summary>Yalnız yönetici. PIN'den ayrı, daha güçlü şifre.</summary>
    public void SifreBelirle(string sifre, IParolaHasher hasher)
    {
        if (Rol != RolTuru.Yonetici)
            throw new DomainException("Şifre yalnızca yönetici için tanımlanır.");
        if (string.IsNullOrEmpty(sifre) || sifre.Length < 8)
            throw new DomainException("Şifre en az 8 karakter olmalı.");
        _sifreHash = hasher.Hashle(sifre);
    }

    /// <summary>Yönetici girişi: PIN yerine koruyucu şifre. Aktif ve yöneticiyse true.</summary>
    public bool YoneticiSifresiDogruMu(string sifre, IParolaHasher hasher)
        => Aktif && Rol == RolTuru.Yonetici && _sifreHash != null && hasher.Dogrula(_sifreHash, sifre);

    public void PasifYap()
    {
        if (Patron) throw new DomainException("Patron hesabı pasif yapılamaz.");
        Aktif = false;
    }
    public void AktifYap() => Aktif = true;
    public void RolDegistir(RolTuru rol)
    {
        if (Patron && rol != RolTuru.Yonetici)
            throw new DomainException("Patron hesabının rolü değiştirilemez.");
        Rol = rol;
    }
}
