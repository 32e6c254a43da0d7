/*
 * Holds the catalog of screen permissions, each with a display name, description and group, plus
 * preset permission sets for roles. It also converts a set of permissions to and from a
 * comma-separated list of their integer values. Yaz removes duplicates and sorts entries by
 * numeric value before joining them. Oku reads such text back. Sablon builds a new set on every
 * call: Kasiyer gets four screens, Yonetici gets nine, and any other role gets an empty set.
 */
namespace PrileNix.Domain.Kimlik;

/// <summary>Bir ekran yetkisinin adı, açıklaması ve grubu</summary>
public sealed record EkranYetkisiBilgisi(EkranYetkisi Yetki, string Ad, string Aciklama, string Grup);

/// <summary>
/// Ekran yetki kataloğu ve rol şablonları.
/// </summary>
public static class EkranYetkileri
{
    /// <summary>Her ekranın ne işe yaradığı</summary>
    public static readonly IReadOnlyList<EkranYetkisiBilgisi> Liste =
    [
        new(EkranYetkisi.AnlikStokGor, "Anlık stoğu görsün", "Stokta ne kadar malzeme olduğunu görür", "Stok"),
        new(EkranYetkisi.StokSayim, "Stok sayımı girsin", "Sayılan miktarları yazar, sonuç tablosunu görür", "Stok"),
        new(EkranYetkisi.StokYonet, "Stok ve fatura yönetsin", "Malzeme ekler, fatura girer, hammadde düzenler", "Stok"),
        new(EkranYetkisi.RaporGor, "Raporları görsün", "Ciro, ürün ve personel raporları", "Rapor"),
        new(EkranYetkisi.KarMaliyetGor, "Kâr ve maliyeti görsün", "Özet ve raporlarda kâr, maliyet, alış fiyatı", "Rapor"),
        new(EkranYetkisi.UrunYonet, "Ürün ve fiyat düzenlesin", "Ürün, kategori, ekstra, fiyat", "Satış"),
        new(EkranYetkisi.KasaIslemleri, "Kasa işlemleri yapsın", "Nakit giriş / çıkış, ara kasa", "Kasa"),
        new(EkranYetkisi.GunSonu, "Gün sonu yapsın", "Kasa sayımı ve vardiya kapanışı", "Kasa"),
        new(EkranYetkisi.OnlineSiparis, "Online siparişleri yönetsin", "Kabul, hazır, iptal", "Satış"),
        new(EkranYetkisi.ZaiyatGir, "Zaiyat girsin", "Dökülen / bozulan ürün kaydı", "Stok"),
        new(EkranYetkisi.MusteriYonet, "Müşteri ve sadakat yönetsin", "Müşteri kayıtları, damga ve ödüller", "Satış"),
        new(EkranYetkisi.KullaniciYonet, "Kullanıcı eklesin / silsin", "Personel ve PIN'ler", "Yönetim"),
        new(EkranYetkisi.AyarYonet, "Ayarlara girsin", "Yazıcı, ödeme tipleri, entegrasyonlar", "Yönetim")
    ];

    /// <summary>Bu rol açılırken işaretlenecek ekranlar</summary>
    public static IReadOnlySet<EkranYetkisi> Sablon(RolTuru rol) => rol switch
    {
        // Kasiyer: kasa, gün sonu, online sipariş ve zaiyat.
        RolTuru.Kasiyer => new HashSet<EkranYetkisi> { EkranYetkisi.KasaIslemleri, EkranYetkisi.GunSonu, EkranYetkisi.OnlineSiparis, EkranYetkisi.ZaiyatGir },
        // Yönetici: kullanıcı yönetimi ve ayarlar bu şablonda yok.
        RolTuru.Yonetici => new HashSet<EkranYetkisi> {
            EkranYetkisi.RaporGor, EkranYetkisi.StokSayim, EkranYetkisi.StokYonet,
            EkranYetkisi.UrunYonet, EkranYetkisi.KasaIslemleri, EkranYetkisi.GunSonu,
            EkranYetkisi.OnlineSiparis, EkranYetkisi.ZaiyatGir, EkranYetkisi.MusteriYonet },
        _ => new HashSet<EkranYetkisi>()
    };

    /// <summary>Yetkileri virgülle ayrılmış sayı listesi olarak yazar</summary>
    public static string Yaz(IEnumerable<EkranYetkisi> yetkiler) =>
        string.Join(",", yetkiler.Distinct().OrderBy(x => (int)x).Select(x => ((int)x).ToString()));

    /// <summary>
    /// Parses text written by Yaz and drops anything it cannot read. Empty pieces between commas
    /// are skipped. Pieces that are not integers or are not defined enum values become null and are
    /// then filtered out. The result is a set, so repeated numbers collapse. For example, "3,,x,3"
    /// gives just {3} when 3 is a defined value, and an empty string gives an empty set. A null
    /// argument throws on Split.
    /// </summary>
    public static IReadOnlySet<EkranYetkisi> Oku(string metin) =>
        metin.Split(',', StringSplitOptions.RemoveEmptyEntries)
             .Select(x => int.TryParse(x, out var n) && Enum.IsDefined(typeof(EkranYetkisi), n)
                ? (EkranYetkisi?)n : null)
             .Where(x => x is not null)
             .Select(x => x!.Value)
             .ToHashSet();
}
