using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Kasa;

/// <summary>Kasaya giren/çıkan para — <c>nakit_hareketleri</c>. Hareketin yönü <see cref="Tur"/> ile belirtilir.</summary>
public sealed record NakitHareketi(
    Guid Id,
    NakitHareketTuru Tur,
    Para Tutar,
    string? Sebep,
    string? Aciklama,
    Guid KullaniciId,
    DateTimeOffset Zaman);
