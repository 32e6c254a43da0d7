namespace PrileNix.Domain.Katalog;

/// <param name="BoyId">Seçilen boy (null = boy kavramı yok).</param>
/// <param name="SecenekId">Seçilen seçenek (null = seçenek kavramı yok).</param>
/// <param name="MalzemeDegisimleri">
/// <see cref="ReceteKalemi"/> Id'si → o kalemin yerine tüketilecek hammadde Id'si.
/// Boş/null = her şey standart reçete gibi tüketilir. Seçilen hammadde, kalemin
/// alternatiflerinden biri olmalıdır; miktar ve birim kalemin kendisinden alınır.
/// </param>
/// <param name="Ekstralar">Müşterinin seçtiği ekstralar ve adetleri. Boş = ekstra yok.</param>
public sealed record UrunSecimi(
    Guid? BoyId = null,
    Guid? SecenekId = null,
    IReadOnlyDictionary<Guid, Guid>? MalzemeDegisimleri = null,
    IReadOnlyList<EkstraSecimi>? Ekstralar = null)
{
    /// <summary>Boy/seçenek kavramı olmayan ürünler için kısayol.</summary>
    public static UrunSecimi Yok { get; } = new();
}
