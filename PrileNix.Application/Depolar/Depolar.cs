/*
 * Repository interfaces through which the application layer loads and adds domain objects. Most
 * are scoped by a SubeId, and single lookups return nullable results. Every asynchronous member
 * takes an optional CancellationToken. Removal appears only as the synchronous Kaldir, Sil and
 * MasaSil, and none of the interfaces declares an update method.
 */
using PrileNix.Domain.Bildirimler;
using PrileNix.Domain.Isletme;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Online;
using PrileNix.Domain.Sadakat;
using PrileNix.Domain.Salonlar;
using PrileNix.Domain.Satis;
using PrileNix.Domain.Stok;

namespace PrileNix.Application.Depolar;

public interface ISiparisDeposu
{
    Task<Siparis?> GetirAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes only the SubeId, so the number it returns is scoped per SubeId.
    /// </summary>
    Task<int> SonrakiNoAsync(Guid subeId, CancellationToken ct = default);
    Task<IReadOnlyList<Siparis>> SonSatislarAsync(Guid subeId, int adet, CancellationToken ct = default);
    /// <summary>
    /// The period is given as a pair of DateTimeOffset values; this interface does not say whether
    /// bitis is inclusive.
    /// </summary>
    Task<IReadOnlyList<Siparis>> OdenmisSiparislerAsync(Guid subeId, DateTimeOffset baslangic, DateTimeOffset bitis, CancellationToken ct = default);
    Task EkleAsync(Siparis siparis, CancellationToken ct = default);
}

public interface IVardiyaDeposu
{
    Task<Vardiya?> GetirAsync(Guid id, CancellationToken ct = default);
    Task<Vardiya?> AcikVardiyaAsync(Guid subeId, CancellationToken ct = default);
    Task<IReadOnlyList<Vardiya>> KapaliVardiyalarAsync(Guid subeId, CancellationToken ct = default);
    Task EkleAsync(Vardiya vardiya, CancellationToken ct = default);
}

public interface IStokDeposu
{
    Task<StokKalemi?> GetirAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// The batch overload returns a dictionary keyed by Guid, whereas the Ekstra batch overload
    /// returns a plain list.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, StokKalemi>> GetirAsync(IEnumerable<Guid> idler, CancellationToken ct = default);
    Task<IReadOnlyList<StokKalemi>> TumuAsync(Guid subeId, CancellationToken ct = default);
    Task EkleAsync(StokKalemi kalem, CancellationToken ct = default);
}

public interface IEkstraDeposu
{
    Task<Ekstra?> GetirAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Ekstra>> GetirAsync(IEnumerable<Guid> idler, CancellationToken ct = default);
    Task<IReadOnlyList<Ekstra>> TumuAsync(CancellationToken ct = default);
    Task EkleAsync(Ekstra ekstra, CancellationToken ct = default);
    /// <summary>
    /// Kaldir is synchronous and takes the loaded entity rather than an Id.
    /// </summary>
    void Kaldir(Ekstra ekstra);
}

public interface IUrunDeposu
{
    Task<Urun?> GetirAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Urun>> AktifUrunlerAsync(Guid subeId, CancellationToken ct = default);
    Task<IReadOnlyList<Urun>> TumuAsync(Guid subeId, CancellationToken ct = default);
    Task EkleAsync(Urun urun, CancellationToken ct = default);
}

public interface IKullaniciDeposu
{
    Task<Kullanici?> GetirAsync(Guid id, CancellationToken ct = default);
    Task<Kullanici?> KullaniciAdiylaGetirAsync(Guid subeId, string kullaniciAdi, CancellationToken ct = default);
    Task<IReadOnlyList<Kullanici>> AktifKullanicilarAsync(Guid subeId, CancellationToken ct = default);
    Task<IReadOnlyList<Kullanici>> TumuAsync(Guid subeId, CancellationToken ct = default);
    Task EkleAsync(Kullanici kullanici, CancellationToken ct = default);
}

public interface IIadeDeposu
{
    Task<Iade?> GetirAsync(Guid id, CancellationToken ct = default);
    Task EkleAsync(Iade iade, CancellationToken ct = default);
}

public interface IFaturaDeposu
{
    Task<Fatura?> GetirAsync(Guid id, CancellationToken ct = default);
    Task EkleAsync(Fatura fatura, CancellationToken ct = default);
}

public interface IKategoriDeposu
{
    Task<IReadOnlyList<Kategori>> TumuAsync(Guid subeId, CancellationToken ct = default);
    Task<Kategori?> GetirAsync(Guid id, CancellationToken ct = default);
    Task EkleAsync(Kategori kategori, CancellationToken ct = default);
}

public interface IHammaddeKategoriDeposu
{
    Task<IReadOnlyList<HammaddeKategorisi>> TumuAsync(Guid subeId, CancellationToken ct = default);
    Task<HammaddeKategorisi?> GetirAsync(Guid id, CancellationToken ct = default);
    Task EkleAsync(HammaddeKategorisi kategori, CancellationToken ct = default);
}

public interface ISalonDeposu
{
    Task<IReadOnlyList<Salon>> TumuAsync(Guid subeId, CancellationToken ct = default);
    Task<Salon?> GetirAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes a collection of salon Ids, so the tables of several salons come back in one call.
    /// </summary>
    Task<IReadOnlyList<Masa>> MasalarAsync(IReadOnlyCollection<Guid> salonIdleri, CancellationToken ct = default);
    Task<Masa?> MasaGetirAsync(Guid id, CancellationToken ct = default);
    Task EkleAsync(Salon salon, CancellationToken ct = default);
    Task MasaEkleAsync(Masa masa, CancellationToken ct = default);
    /// <summary>
    /// Sil and MasaSil are synchronous and take the loaded entities.
    /// </summary>
    void Sil(Salon salon);
    void MasaSil(Masa masa);
}

/// <summary>Anahtar/değer ayarları; değerler çoğunlukla JSON.</summary>
public interface IAyarDeposu
{
    /// <summary>
    /// A null result is what OkuAsync treats as a missing key, and it then returns its default.
    /// </summary>
    Task<string?> GetirAsync(string anahtar, CancellationToken ct = default);
    Task KaydetAsync(string anahtar, string deger, CancellationToken ct = default);
}

public interface IOnlineSiparisDeposu
{
    Task<OnlineSiparis?> GetirAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Looks an order up by OnlinePlatform and the disKimlik string instead of by Guid.
    /// </summary>
    Task<OnlineSiparis?> DisKimlikleGetirAsync(OnlinePlatform platform, string disKimlik, CancellationToken ct = default);
    Task EkleAsync(OnlineSiparis siparis, CancellationToken ct = default);
    /// <summary>
    /// The day is passed as a string, and GunlukAsync takes it in the same form.
    /// </summary>
    Task<IReadOnlyList<OnlineSiparis>> AktifVeGunlukAsync(Guid subeId, string gun, CancellationToken ct = default);
    Task<int> YeniSayisiAsync(Guid subeId, CancellationToken ct = default);
    Task<IReadOnlyList<OnlineSiparis>> GunlukAsync(Guid subeId, string gun, CancellationToken ct = default);
}

public interface IKuryeDeposu
{
    Task<Kurye?> GetirAsync(Guid id, CancellationToken ct = default);
    Task EkleAsync(Kurye kurye, CancellationToken ct = default);
    Task<IReadOnlyList<Kurye>> ListeAsync(Guid subeId, CancellationToken ct = default);
}

public interface IBildirimDeposu
{
    Task EkleAsync(Bildirim bildirim, CancellationToken ct = default);
    /// <summary>
    /// Takes a SubeId and an int adet.
    /// </summary>
    Task<IReadOnlyList<Bildirim>> SonlarAsync(Guid subeId, int adet, CancellationToken ct = default);
    Task<Bildirim?> GetirAsync(Guid id, CancellationToken ct = default);
}

public interface IMasaDeposu
{
    /// <summary>
    /// A single Masa lookup by Id, the same shape as ISalonDeposu.MasaGetirAsync.
    /// </summary>
    Task<Masa?> GetirAsync(Guid id, CancellationToken ct = default);
}

public interface IMusteriDeposu
{
    Task<Musteri?> GetirAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Customer lookups take no SubeId, unlike most repositories here; TumuAsync returns all
    /// customers.
    /// </summary>
    Task<Musteri?> TelefonlaGetirAsync(string telefon, CancellationToken ct = default);
    Task<IReadOnlyList<Musteri>> TumuAsync(CancellationToken ct = default);
    Task EkleAsync(Musteri musteri, CancellationToken ct = default);
}

public interface ISadakatHesabiDeposu
{
    /// <summary>
    /// Accounts are looked up by musteriId rather than by their own Id, and without a SubeId.
    /// </summary>
    Task<SadakatHesabi?> MusteriIdyleGetirAsync(Guid musteriId, CancellationToken ct = default);
    Task<IReadOnlyList<SadakatHesabi>> TumuAsync(CancellationToken ct = default);
    Task EkleAsync(SadakatHesabi hesap, CancellationToken ct = default);
}

public interface ISayimDeposu
{
    Task EkleAsync(SayimKaydi kayit, CancellationToken ct = default);
    Task<IReadOnlyList<SayimKaydi>> SonlarAsync(Guid subeId, int adet, CancellationToken ct = default);
}

public interface ISubeDeposu
{
    /// <summary>
    /// Takes no arguments and returns a nullable Sube.
    /// </summary>
    Task<Sube?> IlkAsync(CancellationToken ct = default);
    Task EkleAsync(Sube sube, CancellationToken ct = default);
}

public interface IYetkiTablosuDeposu
{
    /// <summary>
    /// Returns a non-null YetkiTablosu for a SubeId, unlike the nullable getters elsewhere;
    /// KaydetAsync stores a table under that SubeId.
    /// </summary>
    Task<YetkiTablosu> GetirAsync(Guid subeId, CancellationToken ct = default);
    Task KaydetAsync(Guid subeId, YetkiTablosu tablo, CancellationToken ct = default);
}

public interface IZaiyatDeposu
{
    Task EkleAsync(ZaiyatKaydi zaiyat, CancellationToken ct = default);
    Task<IReadOnlyList<ZaiyatKaydi>> TumuAsync(Guid subeId, CancellationToken ct = default);
}
