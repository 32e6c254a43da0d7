/*
 * Declares the contracts and data records for external clients: a POS device, a customer card
 * cloud service, a remote panel, online ordering platforms and a backup engine. Client methods
 * take the target address and credentials as arguments on each call rather than holding them. The
 * records carry what those calls send and return.
 */
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Servisler;

// Dış sistemlerle konuşan istemcilerin sözleşmeleri; uygulamaları altyapıdadır.

public interface IPosIstemcisi
{
    /// <summary>
    /// Checks the POS service at servisUrl. The outcome comes back as a PosSonucu with a success
    /// flag and a message.
    /// </summary>
    Task<PosSonucu> ServisKontrolAsync(string servisUrl, CancellationToken ct = default);
    Task<PosSonucu> SatisAsync(string servisUrl, int zamanAsimiSn, PosSatisIstegi istek, CancellationToken ct = default);
}

public sealed record PosSonucu(bool Basarili, string Mesaj);

/// <summary>Cihaza gönderilen satış: ödeme tipinin cihazdaki kodu ve satırlar.</summary>
public sealed record PosSatisIstegi(int? OdemeKodu, IReadOnlyList<PosSatisKalemi> Kalemler);

/// <summary>
/// One line sent to the device: Id as text, price and quantity as decimals, and Kdv as a whole
/// number.
/// </summary>
public sealed record PosSatisKalemi(string Id, string Ad, decimal Fiyat, decimal Adet, int Kdv);

/// <summary>
/// Client for the customer card cloud. It pushes customer cards, checks the connection, pulls
/// approvals, and reports handled approvals back by their tokens.
/// </summary>
public interface IBulutIstemcisi
{
    Task GonderAsync(string adres, string apiAnahtari, string isletmeAdi, BulutMusteri m, CancellationToken ct = default);
    Task KontrolEtAsync(string adres, string apiAnahtari, CancellationToken ct = default);
    Task<IReadOnlyList<BulutOnayi>> OnaylariGetirAsync(string adres, string apiAnahtari, CancellationToken ct = default);
    Task OnaylariBildirAsync(string adres, string apiAnahtari, IReadOnlyList<string> tokenlar, CancellationToken ct = default);
}

/// <summary>
/// A customer record as sent to the cloud. It carries both an Id and the Token that BulutOnayi
/// entries and OnaylariBildirAsync refer to.
/// </summary>
public sealed record BulutMusteri(
    Guid Id, string Token, string Ad, int Damga, int Hedef, int Odul, int ToplamOdul,
    DateTimeOffset? SonZiyaret, IReadOnlyList<DateTimeOffset> DamgaTarihleri, bool Onay);

/// <summary>
/// An approval read from the cloud, identified by the customer Token.
/// </summary>
public sealed record BulutOnayi(string Token, DateTimeOffset Zaman, string Metin);

/// <summary>
/// Client for the remote panel. It pushes JSON payloads, pairs and activates a device, and manages
/// panel users.
/// </summary>
public interface IPanelIstemcisi
{
    Task GonderAsync(string adres, string anahtar, string json, CancellationToken ct = default);
    Task DetayGonderAsync(string adres, string anahtar, string json, CancellationToken ct = default);
    Task<PanelEslestirme> EslestirmeKoduAsync(string adres, string anahtar, CancellationToken ct = default);
    Task<PanelKontrolu> KontrolEtAsync(string adres, string anahtar, CancellationToken ct = default);
    /// <summary>
    /// Activation takes a code and a device name instead of a key. It returns the Anahtar that the
    /// other panel calls take.
    /// </summary>
    Task<PanelAktivasyonu> AktiveEtAsync(string adres, string kod, string cihaz, CancellationToken ct = default);
    Task<IReadOnlyList<PanelKullanicisi>> KullanicilariListeleAsync(string adres, string anahtar, CancellationToken ct = default);
    Task<PanelKullaniciSonucu> KullaniciEkleAsync(string adres, string anahtar, string eposta, string ad, CancellationToken ct = default);
    Task<PanelKullaniciSonucu> DavetiYenileAsync(string adres, string anahtar, string id, CancellationToken ct = default);
    Task KullaniciSilAsync(string adres, string anahtar, string id, CancellationToken ct = default);
    Task OturumlariKapatAsync(string adres, string anahtar, CancellationToken ct = default);
}

public sealed record PanelEslestirme(string Kod, int Saniye);
public sealed record PanelKontrolu(string IsletmeAdi, int TelefonSayisi);
public sealed record PanelAktivasyonu(string Ad, string Anahtar);
public sealed record PanelKullanicisi(string Id, string Eposta, string Ad, bool Aktif, long? SonGiris);
public sealed record PanelKullaniciSonucu(bool DavetGonderildi, string? Uyari);

/// <summary>
/// Per-platform client for online orders. The Platform property tells which platform an instance
/// serves.
/// </summary>
public interface IOnlinePlatformIstemcisi
{
    OnlinePlatform Platform { get; }
    bool UrunYonetimiVar { get; }
    /// <summary>
    /// Fetches orders from baslangic onward as OnlineGelenSiparis drafts.
    /// </summary>
    Task<IReadOnlyList<OnlineGelenSiparis>> SiparisleriGetirAsync(PlatformAyari ayar, DateTimeOffset baslangic, CancellationToken ct = default);
    /// <summary>
    /// The list of cancel reasons depends on kendiKurye, so it can differ when the business
    /// delivers with its own courier.
    /// </summary>
    IReadOnlyList<OnlineIptalNedeni> IptalNedenleri(bool kendiKurye);
    Task KabulAsync(PlatformAyari ayar, OnlineSiparis s, int hazirlamaDk, CancellationToken ct = default);
    Task HazirAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default);
    Task YolaCiktiAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default);
    Task TeslimAsync(PlatformAyari ayar, OnlineSiparis s, CancellationToken ct = default);
    /// <summary>
    /// nedenKodu is the Kod of one of the reasons from IptalNedenleri.
    /// </summary>
    Task IptalAsync(PlatformAyari ayar, OnlineSiparis s, int nedenKodu, CancellationToken ct = default);
    Task<string> BaglantiyiDenetleAsync(PlatformAyari ayar, CancellationToken ct = default);
    Task<int> MagazaDurumuAyarlaAsync(PlatformAyari ayar, bool acik, CancellationToken ct = default);
    Task<IReadOnlyList<OnlineMenuKategori>> MenuGetirAsync(PlatformAyari ayar, CancellationToken ct = default);
    /// <summary>
    /// urunKimligi corresponds to OnlineMenuUrun.Kimlik as returned by MenuGetirAsync.
    /// </summary>
    Task UrunDurumuAyarlaAsync(PlatformAyari ayar, string urunKimligi, bool acik, CancellationToken ct = default);
}

/// <summary>
/// Bir platformun bağlantı ve çalışma ayarları. Migros'ta ApiSecret aracı anahtarı, RelayAdresi aracının
/// adresidir; Trendyol'da RelayAdresi doluysa API adresinin yerine geçer (boşsa Trendyol'un kendi adresi).
/// </summary>
public sealed record PlatformAyari(
    bool Aktif, string SaticiId, string ApiKey, string ApiSecret, bool TestOrtami, string MagazaId,
    string IslemYapanEposta, int VarsayilanHazirlikDk, bool SesliUyari, bool OtomatikYazdir, bool OtomatikKabul,
    string RelayAdresi);

/// <summary>
/// Platformdan okunan sipariş taslağı. MigrosGelirGetirir siparişi işletmenin kendi kuryesinin
/// götürdüğünü, Teslimat hazırlık süresini (dakika) taşır; iki istemci de bu anlamda doldurur.
/// </summary>
public sealed record OnlineGelenSiparis(
    string DisKimlik, string? SubeKodu, string Kimlik, string? SiparisNo, string MusteriAdi,
    string? MusteriTelefon, string? MusteriAdres, string? Notu, string? OdemeYontemi,
    Para Toplam, Para TeslimatUcreti, bool GelAl, bool MigrosGelirGetirir, OnlineDurum Durum,
    string? PlatformDurumu, DateTimeOffset OlusturmaUtc, DateTimeOffset GuncellemeUtc,
    IReadOnlyList<OnlineKalem> Kalemler, int? Teslimat, string? IptalNedeni);

/// <summary>
/// A menu as read from a platform: categories holding products, each product with its open flag.
/// </summary>
public sealed record OnlineMenuKategori(string Ad, IReadOnlyList<OnlineMenuUrun> Urunler);
public sealed record OnlineMenuUrun(string Kimlik, string Ad, bool Acik);
public sealed record OnlineIptalNedeni(int Kod, string Ad);

/// <summary>
/// Backup contract: write a backup to a file, validate a backup file, and prepare one for
/// restoring.
/// </summary>
public interface IYedekMotoru
{
    string VarsayilanKlasor { get; }
    Task YedekAlAsync(string hedefDosya, CancellationToken ct = default);
    /// <summary>Dosya geçerliyse null, değilse nedeni.</summary>
    Task<string?> DogrulaAsync(string dosya, CancellationToken ct = default);
    void GeriYuklemeyiHazirla(string yedekDosya);
}
