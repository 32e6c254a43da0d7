using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Ortak;

/// <summary>
/// Satılmış bir kalem; iade ekranında iade adedi girilen satırdır. Tutar sepet indirimi dağıtılmış satır tutarı,
/// IadeEdilebilir henüz iade edilmemiş adettir.
/// </summary>
public sealed record SatisKalemiOzeti(Guid KalemId, string Ad, int Adet, int IadeEdilebilir, Para Tutar);
