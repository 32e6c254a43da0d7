using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Ortak;

/// <summary>Satılmış bir kalem; iade ekranında iade adedi girilen satırdır.</summary>
public sealed record SatisKalemiOzeti(Guid KalemId, string Ad, int Adet, Para Tutar);
