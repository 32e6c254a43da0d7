/*
 * Per-branch feature switches, with a default set.
 */
namespace PrileNix.Application.Ortak;

/// <summary>Şubede açık olan özellikler.</summary>
public sealed record ModulAyarlari(
    bool MasaliServis,
    bool GarsonTableti,
    bool StokTakibi,
    bool Sadakat,
    bool OnlineSiparis,
    bool KuryeTakibi)
{
    /// <summary>
    /// By default only table service and stock tracking are on.
    /// </summary>
    public static ModulAyarlari Varsayilan { get; } = new(true, false, true, false, false, false);
}
