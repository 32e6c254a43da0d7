/*
 * Invoice lifecycle states: draft, approved, or cancelled.
 */
using PrileNix.Domain.Ortak;

namespace PrileNix.Domain.Stok;

public enum FaturaDurumu
{
    Taslak,
    Onaylandi,
    IptalEdildi
}
