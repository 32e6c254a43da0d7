/*
 * Defines the numbered screen permissions, the role kinds and the action permissions, together
 * with the contract for hashing and checking passwords. Every member of these enums has an
 * explicit number, so reordering the members keeps the stored integer values. Screens run from 1
 * to 13, roles from 1 to 3 and actions from 0 to 24.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Kimlik;

public enum EkranYetkisi
{
    AnlikStokGor = 1,
    KarMaliyetGor = 2,
    RaporGor = 3,
    StokSayim = 4,
    StokYonet = 5,
    UrunYonet = 6,
    KasaIslemleri = 7,
    GunSonu = 8,
    OnlineSiparis = 9,
    MusteriYonet = 10,
    ZaiyatGir = 11,
    KullaniciYonet = 12,
    AyarYonet = 13,
}

public interface IParolaHasher
{
    /// <summary>
    /// Turns a plain text into its hash.
    /// </summary>
    string Hashle(string metin);
    /// <summary>
    /// Takes the stored hash first and the plain text second, and reports whether they match.
    /// </summary>
    bool Dogrula(string hash, string metin);
}

public enum RolTuru
{
    Yonetici = 1,
    Kasiyer = 2,
    Garson = 3,
}

public enum Yetki
{
    SatisYapmak = 0,
    IndirimVermek = 1,
    IkramVermek = 2,
    IadeBaslatmak = 3,
    IadeOnaylamak = 4,
    ZaiyatGirmek = 5,
    NakitGirisiCikisi = 6,
    AraKasa = 7,
    GunSonuYapmak = 8,
    StokGormek = 9,
    StokSayimi = 10,
    FaturaGirmek = 11,
    FaturaOnaylamak = 12,
    UrunDuzenlemek = 13,
    ReceteDuzenlemek = 14,
    RaporGormek = 15,
    KullaniciYonetmek = 16,
    AyarDegistirmek = 17,
    PosAyarlari = 18,
    OnlineEntegrasyon = 19,
    OnlineSiparisYonetmek = 20,
    MusteriKaydiAcmak = 21,
    MusteriSilmek = 22,
    MasaYonetmek = 23,
    MasaSiparisiAlmak = 24,
}
