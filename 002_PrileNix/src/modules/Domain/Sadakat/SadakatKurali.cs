using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Sadakat;

/// <summary>
/// Sadakat kuralı. <c>OdulIcinDamga</c> = ödül için gereken damga sayısı,
/// <c>GecerlilikAy</c> = damgaların kaç ay geçerli olduğu.
/// </summary>
public sealed record SadakatKurali(int OdulIcinDamga = 10, int GecerlilikAy = 12)
{
    public static SadakatKurali Varsayilan => new();
}
