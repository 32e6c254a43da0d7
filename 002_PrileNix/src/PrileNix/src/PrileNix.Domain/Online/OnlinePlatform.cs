/*
 * Online food ordering platforms that orders can come from.
 */
namespace PrileNix.Domain.Online;

public enum OnlinePlatform
{
    TrendyolYemek,
    MigrosYemek,
    Yemeksepeti,
}
