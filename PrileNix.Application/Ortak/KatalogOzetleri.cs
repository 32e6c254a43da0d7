using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Ortak;

public sealed record KategoriOzeti(Guid Id, string Ad);

public sealed record EkstraOzeti(Guid Id, string Ad, string GrupAdi, Para Fiyat, string MiktarMetni);

public sealed record UrunBoyOzeti(Guid Id, string Ad, Para Fiyat, Guid? SecenekId);

public sealed record UrunSecenekOzeti(Guid Id, string Ad);

public sealed record AlternatifOzeti(Guid Id, string Ad);

/// <summary>Satış ekranındaki ürün. <see cref="Ekstralar"/> null ise bütün ekstralar seçilebilir.</summary>
public sealed record UrunOzeti(
    Guid Id, string Ad, Guid KategoriId, Para Fiyat, bool KartAcilir,
    IReadOnlyList<UrunBoyOzeti> Boylar, IReadOnlyList<UrunSecenekOzeti> Secenekler,
    IReadOnlyList<ReceteKalemiOzeti> ReceteKalemleri, IReadOnlyList<Guid>? Ekstralar)
{
    /// <summary>Seçenekle satılan boylar: standart boylar ile o seçeneğe bağlı olanlar (Boy.SecenekleUyumlu gibi).</summary>
    public IReadOnlyList<UrunBoyOzeti> SecenektekiBoylar(Guid? secenekId)
        => [.. Boylar.Where(b => b.SecenekId is null || b.SecenekId == secenekId)];
}

/// <summary>Ürün kartında gösterilen reçete satırı; boş boy/seçenek "hepsinde" demektir (ReceteKalemi.Gecerli gibi).</summary>
public sealed record ReceteKalemiOzeti(
    Guid KalemId, string Ad, string MiktarMetni, IReadOnlyList<AlternatifOzeti> Alternatifler, Guid? BoyId, Guid? SecenekId)
{
    public bool Gecerli(Guid? boyId, Guid? secenekId)
        => (BoyId is null || BoyId == boyId) && (SecenekId is null || SecenekId == secenekId);
}
