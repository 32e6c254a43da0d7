using PrileNix.Application.Ayarlar;
using PrileNix.Application.Depolar;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Sadakat;

namespace PrileNix.Application.Servisler;

/// <summary>Müşterinin sadakat kartı: geçerli damgası, ödül için gereken damga ve kullanılabilir ödülü.</summary>
public sealed record MusteriKarti(Guid Id, string AdSoyad, string Telefon, int Damga, int Hedef, int Odul, bool OnayBekliyor)
{
    public bool OdulHazir => Odul > 0;
}

/// <summary>Sadakat kuralları ekranı; Aktif şubenin sadakat modülüdür.</summary>
public sealed record SadakatAyarEkrani(
    bool Aktif, int OdulIcinDamga, int GecerlilikAy, bool OdulUrunuDamga, IReadOnlyList<SadakatKategoriSatiri> Kategoriler);

/// <summary>Kategorideki bir ürünün kazandırdığı damga ve ürünün ödül olarak verilip verilemeyeceği.</summary>
public sealed record SadakatKategoriSatiri(Guid Id, string Ad, int Damga, bool OdulVerilir);

/// <summary>
/// Sadakat raporu. Aktif müşteri, ciro payı, ödül maliyeti (ödül ürünlerinin satış değeri) ve en çok harcayanlar
/// son 30 günün ödenmiş adisyonlarından; ödül sayıları hesapların toplamıdır.
/// </summary>
public sealed record SadakatRaporu(
    int AktifMusteri, int ToplamMusteri, decimal CiroPayiYuzde, int VerilenOdul, int KullanilanOdul, int BekleyenOdul,
    Para OdulMaliyeti, IReadOnlyList<EnCokHarcayan> EnCokHarcayanlar);

public sealed record EnCokHarcayan(string AdSoyad, int Ziyaret, Para Harcama);

/// <summary>Şubenin sadakat kuralları; kuralı yazılmamış kategori ürün başına bir damga verir ve ödül olabilir.</summary>
internal sealed record SadakatKurallari(
    int OdulIcinDamga, int GecerlilikAy, bool OdulUrunuDamga, IReadOnlyList<SadakatKategoriSatiri> Kategoriler)
{
    private static readonly SadakatKurallari Varsayilan = new(10, 12, false, []);

    public SadakatKurali Kural => new(OdulIcinDamga, GecerlilikAy);

    public static string Anahtar(Guid subeId) => "sadakat:" + subeId;

    public static Task<SadakatKurallari> OkuAsync(IAyarDeposu ayarlar, Guid subeId, CancellationToken ct = default)
        => ayarlar.OkuAsync(Anahtar(subeId), Varsayilan, ct);

    public int Damga(Guid kategoriId) => Satir(kategoriId)?.Damga ?? 1;

    public bool OdulVerilir(Guid kategoriId) => Satir(kategoriId)?.OdulVerilir ?? true;

    private SadakatKategoriSatiri? Satir(Guid kategoriId) => Kategoriler.FirstOrDefault(k => k.Id == kategoriId);
}
