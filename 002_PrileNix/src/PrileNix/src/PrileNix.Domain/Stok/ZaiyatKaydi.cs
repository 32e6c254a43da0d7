/*
 * Whether a waste record targets a product or a raw material.
 */
namespace PrileNix.Domain.Stok;

public enum ZaiyatHedefi
{
    Urun,     // 0
    Hammadde  // 1
}
